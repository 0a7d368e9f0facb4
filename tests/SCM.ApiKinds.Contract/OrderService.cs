/*
 * Defines a contract service that Panda.DynamicWebApi exposes as web API actions, open to
 * anonymous callers. Release takes an order whose number is required and whose quantity lies
 * between 1 and 100. It fails with a BusinessException for "LOCKED" and otherwise returns the
 * order as Released. Echo is marked so its string result is not wrapped. Export returns a
 * different kind of action result depending on the order number.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Panda.DynamicWebApi;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.ApiKinds.Contract
{
    /// <summary>
    /// Without explicit values, Draft is 0 and Released is 1.
    /// </summary>
    public enum OrderState
    {
        Draft,
        Released
    }

    public class OrderInput
    {
        [Required]
        public string OrderNo { get; set; }

        [Range(1, 100)]
        public int Qty { get; set; }
    }

    public class OrderOutput
    {
        public string OrderNo { get; set; }

        public int Qty { get; set; }

        public OrderState State { get; set; }
    }

    /// <summary>
    /// 订单服务
    /// </summary>
    [AllowAnonymous]
    public class OrderAppService : IDynamicWebApi
    {
        /// <summary>
        /// 下达订单
        /// </summary>
        public OrderOutput Release(OrderInput input)
        {
            // Only this exact, case-sensitive number fails; the exception carries the business
            // message instead of returning an output.
            if (input.OrderNo == "LOCKED")
            {
                throw new BusinessException("订单已锁定");
            }
            // The output copies the number and quantity and always sets the state to Released.
            return new OrderOutput { OrderNo = input.OrderNo, Qty = input.Qty, State = OrderState.Released };
        }

        /// <summary>
        /// 订单号原样返回(不包装)
        /// </summary>
        [DisableWrapResponse]
        public string Echo(OrderInput input)
        {
            // The order number comes back unchanged; for example, an input of "A1" returns "A1".
            return input.OrderNo;
        }

        /// <summary>
        /// 订单导出: 文件、转向、状态码或JSON结果
        /// </summary>
        public IActionResult Export(OrderInput input) => input.OrderNo switch
        {
            "FILE" => new FileContentResult(new byte[] { 1, 2 }, "application/octet-stream"),
            "GONE" => new StatusCodeResult(410),
            "JSON" => new JsonResult(input),
            _ => new RedirectResult("/orders/" + input.OrderNo)
        };
    }
}
