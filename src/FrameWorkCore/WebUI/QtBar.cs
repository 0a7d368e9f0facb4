/*
 * Renders workflow status bars and a Kendo UI progress bar as raw HTML for Razor views. The two
 * public QtStatusBar extension overloads take an ordered list of steps and emit one div per step,
 * lit or unlit, followed by a hidden input that carries the field's value. The reflection-driven
 * QtStatusBar and QtWmsStatusBar entry points read a property's value and the model's primary key,
 * resolve a converter named by the property's DTOEditAttribute, ask it for the steps sorted by
 * their sort field, and pass them to the matching overload. GetPrimaryKey supplies the key that
 * the converter uses to look up those steps.
 */
using AutoMapper;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.StandardLib.Utility;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.Udf;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 显示进度的状态栏
    /// </summary>
    public static class QtBar
    {
       
        /// <summary>
        /// 状态栏
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="statusBarParas"></param>
        /// <returns></returns>
        public static HtmlString QtStatusBar(this IHtmlHelper htmlHelper, string name, string value, List<QtBarStandard.StatusBarPara> statusBarParas)
        {
            // When the list is empty the method returns an empty HtmlString, and no hidden input
            // is written either.
            StringBuilder SBHtml = new StringBuilder();
            if (statusBarParas.Any())
            {
                for (int i = 0; i < statusBarParas.Count; i++)
                {
                    QtBarStandard.StatusBarPara para = statusBarParas[i];
                    // This writes back into the caller's list element, so after rendering a null
                    // by becomes an empty string in the caller's data too.
                    para.by = para.by ?? "";
                    string showdate = para.showdate ?? "";
                    // The login user is fetched inside the loop, once per step; it supplies both
                    // the display time zone and the date format.
                    DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
                    DateTime showdateTime;
                    if (!string.IsNullOrEmpty(showdate))
                    {
                        // The display time is shifted from the server's local zone to the user's
                        // zone only when a zone is set and the text parses. The result is written
                        // as sortable text and then parsed again below.
                        if (!string.IsNullOrWhiteSpace(userInfo?.SHOW_TIME_ZONE))
                        {
                            DateTime createdDate = DateTime.Now;
                            if (DateTime.TryParse(showdate, out createdDate))
                            {
                                showdate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId (userInfo.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                    }

                    // A second parse turns the sortable text, or the untouched original, into the
                    // user's own date-time format; text that does not parse is shown as it stands.
                    if (DateTime.TryParse(showdate,out showdateTime))
                    {
                        showdate = showdateTime.ToString(userInfo.GetUserDateTimeFormat());
                    }
                    string byText = WebUtility.HtmlEncode(para.by);
                    // Each space becomes a line break, so a formatted value such as "date time"
                    // shows the date and the time on two lines under the status.
                    string dateText = WebUtility.HtmlEncode(showdate).Replace(" ", "<br />");
                    // Which step is lit is decided from para.date, not from the displayed
                    // showdate. The first step is always lit and shows its date.
                    if (i != 0)
                    {
                        if (!string.IsNullOrEmpty(para.date))
                        {
                            // The current date is compared only when the previous step also has
                            // one; a previous step without a date leaves the current step lit.
                            if (!string.IsNullOrEmpty(statusBarParas[i - 1].date))
                            {
                                // DateTime.Parse is used here, so any non-empty date must be
                                // parseable text.
                                DateTime compareDate = DateTime.Parse(para.date);
                                DateTime prevDate = DateTime.Parse(statusBarParas[i - 1].date);
                                // A step dated earlier than its predecessor is drawn unlit with no
                                // date or tooltip. For example, if the previous step is at 10:00
                                // and this one at 09:00, Compare returns a negative value and the
                                // plain img_bar_line div is used.
                                if (DateTime.Compare(compareDate, prevDate) < 0)
                                {
                                    SBHtml.Append(string.Format("<div class=\"img_bar_line\"><i></i><p>{0}</p></div>", C.R(para.status)));
                                }
                                else
                                {
                                    // The tooltip carries the encoded actor name, and the
                                    // paragraph shows the status above the formatted date.
                                    SBHtml.Append(string.Format("<div title=\"" + byText + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", C.R(para.status), dateText));
                                }
                            }
                            else
                            {
                                SBHtml.Append(string.Format("<div title=\"" + byText + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", C.R(para.status), dateText));
                            }
                        }
                        else
                        {
                            // A step with no date counts as not reached: it is unlit, with no date
                            // and no tooltip.
                            SBHtml.Append(string.Format("<div class=\"img_bar_line\"><i></i><p>{0}</p></div>", C.R(para.status)));
                        }
                    }
                    else
                    {
                        SBHtml.Append(string.Format("<div title=\"" + byText + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", C.R(para.status), dateText));
                    }
                }
                // The field name is used as both name and id, and the value is HTML-encoded, so
                // the form posts the bound value next to the bar.
                SBHtml.Append("<input type=\"hidden\" name=\"" + WebUtility.HtmlEncode(name) + "\" id=\"" + WebUtility.HtmlEncode(name) + "\" value=\"" + WebUtility.HtmlEncode(value) + "\" />");
                // This clears the floats so that content after the bar is not laid out beside it.
                SBHtml.Append("<div style=\"clear:both;\" ></div>");
            }
            return new HtmlString(SBHtml.ToString());
        }


        /// <summary>
        /// 状态栏-仓库状态栏
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="statusBarParas"></param>
        /// <returns></returns>
        public static HtmlString QtStatusBar(this IHtmlHelper htmlHelper, string name, string value, List<QtBarStandard.StrongStatusBarPara> statusBarParas)
        {
            // Each step here has a start and an end time and falls into one of three visual
            // states: not started, in progress, or finished.
            StringBuilder SBHtml = new StringBuilder();
            if (statusBarParas.Any())
            {
                for (int i = 0; i < statusBarParas.Count; i++)
                {
                    QtBarStandard.StrongStatusBarPara para = statusBarParas[i];
                    para.by = para.by ?? "";
                    string showstartdate = para.showstartdate ?? "";
                    string showenddate = para.showenddate ?? "";

                    DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
                    if (!string.IsNullOrEmpty(showstartdate))
                    {
                        // 时区转换
                        if (!string.IsNullOrWhiteSpace(userInfo?.SHOW_TIME_ZONE))
                        {
                            DateTime createdDate = DateTime.Now;
                            if (DateTime.TryParse(showstartdate, out createdDate))
                            {
                                // The converted start time is also written back to
                                // para.showstartdate, so the caller's list keeps the zone-shifted
                                // sortable text and not the original.
                                para.showstartdate = showstartdate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(userInfo.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        DateTime timeEvent;
                        if (DateTime.TryParse(showstartdate, out timeEvent))
                        {
                            // The user format is applied after the zone conversion; a start time
                            // that does not parse is shown unchanged.
                            showstartdate = timeEvent.ToString(userInfo.GetUserDateTimeFormat());
                        }
                        if (!string.IsNullOrEmpty(showenddate))
                        {
                            // 时区转换 
                            if (!string.IsNullOrWhiteSpace(userInfo?.SHOW_TIME_ZONE))
                            {
                                DateTime createdDate = DateTime.Now;
                                if (DateTime.TryParse(para.showenddate, out createdDate))
                                {
                                    // As with the start time, the zone-shifted end time is written
                                    // back into the step object.
                                    para.showenddate = showenddate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(userInfo.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }

                            if (DateTime.TryParse(showenddate, out timeEvent))
                            {
                                showenddate = timeEvent.ToString(userInfo.GetUserDateTimeFormat());
                            }
                            // A step with both times uses the finished style. Its start time goes
                            // in the paragraph above the icon ({2}), and the status and end time
                            // go below it ({0}, {1}).
                            SBHtml.Append(string.Format("<div title=\"" + WebUtility.HtmlEncode(para.by) + "\" class=\"img_bar_line_light_wms\"><p>{2}</p><i></i><p>{0}<br />{1}</p></div>", C.R(para.status), WebUtility.HtmlEncode(showenddate).Replace(" ", "<br />"), WebUtility.HtmlEncode(showstartdate).Replace(" ", "<br />")));
                        }
                        else
                        {
                            if (DateTime.TryParse(showenddate, out timeEvent))
                            {
                                showenddate = timeEvent.ToString(userInfo.GetUserDateTimeFormat());
                            }
                            // A step with a start but no end uses the in-progress "march" style,
                            // so a step that has begun but not finished is distinguishable at a
                            // glance.
                            SBHtml.Append(string.Format("<div title=\"" + WebUtility.HtmlEncode(para.by) + "\" class=\"img_bar_line_march_wms\"><p>{2}</p><i></i><p>{0}<br />{1}</p></div>", C.R(para.status), WebUtility.HtmlEncode(showenddate).Replace(" ", "<br />"), WebUtility.HtmlEncode(showstartdate).Replace(" ", "<br />")));
                        }
                    }
                    else
                    {
                        // A step that has not started gets two non-breaking spaces above the icon,
                        // which keeps its height in line with the steps that show a start time.
                        SBHtml.Append(string.Format("<div class=\"img_bar_line_wms\"><p>&nbsp;<br />&nbsp;</p><i></i><p>{0}</p></div>", C.R(para.status)));
                    }
                }
                SBHtml.Append("<input type=\"hidden\" name=\"" + WebUtility.HtmlEncode(name) + "\" id=\"" + WebUtility.HtmlEncode(name) + "\" value=\"" + WebUtility.HtmlEncode(value) + "\">");
                SBHtml.Append("<div style=\"clear:both;\"></div>");
            }
            return new HtmlString(SBHtml.ToString());
        }

         /// <summary>
        /// 图片显示状态值
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="pi"></param>
        /// <param name="attr"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string QtStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)
        {
            // The raw property value becomes the hidden input's value; null becomes an empty
            // string.
            object val = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string value = val == null ? "" : val.ToString();
            List<QtBarStandard.StatusBarPara> statusBarParas = new List<QtBarStandard.StatusBarPara>();
            object dto = htmlHelper.ViewData.Model;
            object[] primaryKey = null;
            if (dto != null)
            {
                // Without a model there is no key, and the converter receives null.
                primaryKey = GetPrimaryKey(dto.GetType(), dto);
            }
            // The converter is resolved from the class name in the attribute. If it does not
            // implement IConvertStatus, the step list stays empty and the overload renders nothing
            // at all.
            IConvertStatus convertStatusHoler = ConvertValueRegister.ResolveConvertValue(attr.StatusBarConvertClass) as IConvertStatus;
            if (convertStatusHoler != null)
            {
                // Steps are sorted by their sort field before rendering, because the lit and unlit
                // rule compares each step with the one before it.
                statusBarParas = convertStatusHoler.GetStatusBarParas(attr.StatusBarConvertType, primaryKey).OrderBy(pa => pa.sort).ToList();
            }
            // The HtmlString from the list overload is unwrapped to a plain string for the caller.
            return htmlHelper.QtStatusBar(pi.Name, value, statusBarParas).Value;
        }


        /// <summary>
        /// 图片显示状态值
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="pi"></param>
        /// <param name="attr"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string QtWmsStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)
        {
            object val = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string value = val == null ? "" : val.ToString();
            List<QtBarStandard.StrongStatusBarPara> strongStatusBarParas = new List<QtBarStandard.StrongStatusBarPara>();
            object dto = htmlHelper.ViewData.Model;
            object[] primaryKey = null;
            if (dto != null)
            {
                primaryKey = GetPrimaryKey(dto.GetType(), dto);
            }
            // The converter must implement IConvertStrongStatus, the interface for steps with
            // start and end times; any other type leaves the list empty.
            IConvertStrongStatus converttStrongStatus = ConvertValueRegister.ResolveConvertValue(attr.StatusBarConvertClass) as IConvertStrongStatus;
            if (converttStrongStatus != null)
            {
                // Sorting by sort keeps steps in workflow order, because the rendering overload
                // draws them in list order.
                strongStatusBarParas = converttStrongStatus.GetStrongStatusBarParas(attr.StatusBarConvertType, primaryKey).OrderBy(pa => pa.sort).ToList();
            }

            return htmlHelper.QtStatusBar(pi.Name, value, strongStatusBarParas).Value;
        }

        /// <summary>
        /// 获取view里主键传值
        /// </summary>
        /// <param name="dtoType"></param>
        /// <param name="modelDTO"></param>
        /// <returns></returns>
        private static object[] GetPrimaryKey(Type dtoType, object modelDTO)
        {
            // A null result means no branch matched; the converters then receive null as the key.
            object[] primaryKey = null;
            // ValidateModelAttribute is checked before OraModelAttribute, so a DTO that carries
            // both uses the entity and context named by ValidateModelAttribute.
            if (dtoType.GetCustomAttributeEx<ValidateModelAttribute>() != null)
            {
                ValidateModelAttribute attr = dtoType.GetCustomAttributeEx<ValidateModelAttribute>();
                // The entity type needs a parameterless constructor. AutoMapper then copies the
                // DTO's fields into the new entity so the key can be read from entity metadata.
                object oraModel = Activator.CreateInstance(attr.OraModel);
                oraModel = Context.Mapper.Map(modelDTO, oraModel, modelDTO.GetType(), oraModel.GetType());
                // A fresh DbContext is created only to read key metadata, and the using block
                // disposes of it right after the keys are extracted.
                using (var dbContext = Activator.CreateInstance(attr.DbContext) as DbContext)
                {
                    primaryKey = EntityKeyHelper.Instance.GetKeys(oraModel, dbContext, attr.OraModel);
                }
            }
            else if (dtoType.GetCustomAttributeEx<OraModelAttribute>() != null)
            {
                OraModelAttribute attr = dtoType.GetCustomAttributeEx<OraModelAttribute>();
                object oraModel = Activator.CreateInstance(attr.OraModel);
                oraModel = Context.Mapper.Map(modelDTO, oraModel, modelDTO.GetType(), oraModel.GetType());
                using (var dbContext = Activator.CreateInstance(attr.DbContext) as DbContext)
                {
                    primaryKey = EntityKeyHelper.Instance.GetKeys(oraModel, dbContext, attr.OraModel);
                }
            }
            else if (dtoType == modelDTO.GetType())
            {
                // Both callers pass the model's own type, so this branch covers any model that has
                // neither attribute. Its key is the values of the properties marked with
                // PrimaryKeyAttribute.
                PropertyInfo[] pis = dtoType.GetProperties();
                primaryKey = pis.Where(prop => prop.GetCustomAttribute<PrimaryKeyAttribute>() != null).Select(prop => prop.GetValue(modelDTO, null)).ToArray();
            }
            return primaryKey;
        }


        #region 进度条

        /// <summary>
        /// This is a Kendo UI progress bar template. The $id$, $type$, $max$ and $value$
        /// placeholders are replaced by plain string substitution, and the script attaches the
        /// widget to the div with the same id, with a 600 ms animation and a fixed minimum of 0.
        /// </summary>
        const string ProgressBar = "<div id='$id$'></div>\n" +
                    "                    <script>\n" +
                        "                        $('#$id$').kendoProgressBar({\n" +
                            "                            type: '$type$',\n" +
                            "                            animation: {\n" +
                                "                                duration: 600\n" +
                            "                            },\n" +
                            "                            min: 0,\n" +
                            "                            max: $max$,\n" +
                            "                            value: $value$\n" +
                        "                        });\n" +
                    "                    </script>";
        
        /// <summary>
        /// 进度条类型
        /// </summary>
        public enum ProgressType
        {
            /// <summary>
            /// 精确值
            /// </summary>
            value,
            /// <summary>
            /// 百分比
            /// </summary>
            percent,
            /// <summary>
            /// 闪动块
            /// </summary>
            chunk
        }

        /// <summary>
        /// 进度条
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="max"></param>
        /// <param name="htmlAttributes"></param>
        /// <returns></returns>
        public static HtmlString QtProgressBar(this IHtmlHelper htmlHelper, string name, string type, int value = 0, int max = 100, Dictionary<string, string> htmlAttributes = null)
        {
            // The extension method forwards straight to the private builder; the html helper
            // itself is not used.
            return QtProgressBar(name, type, value, max, htmlAttributes);
        }

        /// <summary>
        /// 进度条
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="max"></param>
        /// <param name="htmlAttributes"></param>
        /// <returns></returns>
        private static HtmlString QtProgressBar(string name, string type, int value = 0, int max = 100, Dictionary<string, string> htmlAttributes = null)
        {
            // The id comes from htmlAttributes["id"] when that key exists and is non-empty;
            // otherwise the name is used. For example, name "upload" with an empty or missing id
            // gives the element id "upload".
            string id = htmlAttributes != null ? (htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : string.Empty) : string.Empty;
            id = string.IsNullOrEmpty(id) ? name : id;
            // Every occurrence of each placeholder is replaced, so the div's id and the jQuery
            // selector always match. The type text is inserted as given, and Kendo accepts the
            // enum names value, percent and chunk.
            return new HtmlString(ProgressBar.Replace("$id$", id).Replace("$type$", type).Replace("$value$", value.ToString()).Replace("$max$", max.ToString()));
        }
        #endregion


    }
}
