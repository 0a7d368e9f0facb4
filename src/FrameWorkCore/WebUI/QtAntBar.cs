/*
 * Renders HTML fragments for Razor views: horizontal status bars built from lists of step records,
 * and a Kendo progress bar. The two list-taking QtStatusBar overloads emit one div per step and
 * convert display times to the logged-in user's time zone and date format. They close with a
 * hidden input carrying the field value and a clearing div. QtStatusBar and QtWmsStatusBar that
 * take a PropertyInfo read the property value from the view model and derive the model's primary
 * key values through GetPrimaryKey. They then ask a converter resolved from the attribute's
 * StatusBarConvertClass for step records, sort them by sort and render them through the list
 * overloads. QtProgressBar fills a script template with id, type, value and max.
 */
using Quantum.FrameWorkCore.DataValueProvider;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.AntiforgeryToken;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.WebUI.QtBarStandard;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.Framework.Core.StandardLib.Utility;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Reflection;
using System.Reflection;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.EFEx.Udf;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Data;
using Quantum.Framework.QuantumContexts;
using System.Security.Cryptography;

namespace Quantum.FrameWorkCore.WebUI
{
    public static class QtAntBar
    {
        /// <summary>
        /// Steps are rendered in list order. The first step is always lit and shows its date. A
        /// later step is lit when it has a date and the previous step either has no date or has one
        /// that is not later. Otherwise it is dim and shows only its status. An empty list yields
        /// an empty HtmlString with no hidden input.
        /// </summary>
        public static HtmlString QtStatusBar(this IHtmlHelper htmlHelper, string name, string value, List<StatusBarPara> statusBarParas)
        {
            StringBuilder res = new StringBuilder();
            if (statusBarParas.Any())
            {
                for (var i = 0; i < statusBarParas.Count; i++)
                {
                    var para = statusBarParas[i];
                    // Writes the empty string back into the caller's object, so a null by is
                    // replaced in the list itself.
                    para.by = para.by ?? "";
                    var by = HtmlEncode(para.by);
                    var status = HtmlEncode(C.R(para.status));
                    var showdate = para.showdate ?? "";

                    var userObj = UserContext.GetLoginUser();
                    if (!string.IsNullOrEmpty(showdate))
                    {
                        //如果用户选择了时区，则显示这个时区的时间
                        if (!string.IsNullOrWhiteSpace(userObj?.SHOW_TIME_ZONE))
                        {
                            // The DateTime.Now value is only a placeholder; TryParse overwrites
                            // it, and the conversion runs only when parsing succeeds.
                            DateTime createdDate = DateTime.Now;
                            if (DateTime.TryParse(showdate, out createdDate))
                            {
                                // The parsed time is treated as server-local and shifted into the
                                // user's zone, so 08:00 on a UTC server becomes 16:00 for a UTC+8
                                // user. The fixed format lets the TryParse below read the text
                                // back.
                                showdate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(userObj.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                    }
                    //增加时间格式化
                    DateTime showTemp;
                    // This runs whether or not a zone conversion happened. Text that cannot be
                    // parsed stays as given and is shown raw.
                    if (DateTime.TryParse(showdate, out showTemp))
                    {
                        showdate = showTemp.ToString(userObj.GetUserDateTimeFormat());
                    }

                    if (i != 0)
                    {
                        if (!string.IsNullOrEmpty(para.date))
                        {
                            if (!string.IsNullOrEmpty(statusBarParas[i - 1].date))
                            {
                                // Unlike TryParse, DateTime.Parse throws when date text cannot be
                                // read. The comparison uses date while the displayed text comes
                                // from showdate, and the two fields can differ.
                                DateTime stepDate = DateTime.Parse(para.date);
                                DateTime prevTime = DateTime.Parse(statusBarParas[i - 1].date);
                                // A step dated earlier than its predecessor is drawn dim. With the
                                // previous step at 10:00 and this one at 09:00 it is dim; at 10:00
                                // or later it is lit.
                                if (DateTime.Compare(stepDate, prevTime) < 0)
                                {
                                    res.Append(string.Format("<div class=\"img_bar_line\"><i></i><p>{0}</p></div>", status));
                                }
                                else
                                {
                                    // The spaces are replaced with br tags after encoding so the
                                    // tags stay markup, which puts the date and the time on
                                    // separate lines.
                                    res.Append(string.Format("<div title=\"" + by + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", status, HtmlEncode(showdate).Replace(" ", "<br />")));
                                }
                            }
                            else
                            {
                                res.Append(string.Format("<div title=\"" + by + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", status, HtmlEncode(showdate).Replace(" ", "<br />")));
                            }

                        }
                        else
                        {
                            res.Append(string.Format("<div class=\"img_bar_line\"><i></i><p>{0}</p></div>", status));
                        }
                    }
                    else
                    {
                        res.Append(string.Format("<div title=\"" + by + "\" class=\"img_bar_line_light\"><i></i><p>{0}<br />{1}</p></div>", status, HtmlEncode(showdate).Replace(" ", "<br />")));
                    }
                }
                // The hidden input's name and id both come from name, so value posts back with the
                // form under the property name.
                res.Append("<input type=\"hidden\" name=\"" + HtmlEncode(name) + "\" id=\"" + HtmlEncode(name) + "\" value=\"" + HtmlEncode(value) + "\" />");
                // Clears floats so content after the bar starts below it.
                res.Append("<div style=\"clear:both;\" ></div>");
            }
            return new HtmlString(res.ToString());
        }

        /// <summary>
        /// Each step here has a start and an end time, and no step is compared with its neighbours.
        /// A step with both times is lit. A step with only a start uses the march class. A step
        /// without a start is plain and shows only its status. The start time goes in the upper
        /// paragraph, and the status and end time go in the lower one.
        /// </summary>
        public static HtmlString QtStatusBar(this IHtmlHelper htmlHelper, string name, string value, List<StrongStatusBarPara> statusBarParas)
        {
            StringBuilder res = new StringBuilder();
            if (statusBarParas.Any())
            {
                for (var i = 0; i < statusBarParas.Count; i++)
                {
                    var para = statusBarParas[i];
                    para.by = para.by ?? "";
                    var by = HtmlEncode(para.by);
                    var status = HtmlEncode(C.R(para.status));
                    var showstartdate = para.showstartdate ?? "";
                    var showenddate = para.showenddate ?? "";

                    var userObj = UserContext.GetLoginUser();
                    if (!string.IsNullOrEmpty(showstartdate))
                    {
                        if (!string.IsNullOrWhiteSpace(userObj?.SHOW_TIME_ZONE))
                        {
                            DateTime createdDate = DateTime.Now;
                            if (DateTime.TryParse(showstartdate, out createdDate))
                            {
                                // Converted times are also written back to para. A second pass over
                                // the same list would therefore shift times that were already
                                // converted.
                                para.showstartdate = showstartdate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(userObj.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }

                        //增加时间格式化
                        DateTime showTempStart;
                        if (DateTime.TryParse(showstartdate, out showTempStart))
                        {
                            showstartdate = showTempStart.ToString(userObj.GetUserDateTimeFormat());
                        }


                        if (!string.IsNullOrEmpty(showenddate))
                        {
                            if (!string.IsNullOrWhiteSpace(userObj?.SHOW_TIME_ZONE))
                            {
                                DateTime createdDate = DateTime.Now;
                                // Reads para.showenddate directly; it equals showenddate here
                                // because this branch runs only when that value is non-empty.
                                if (DateTime.TryParse(para.showenddate, out createdDate))
                                {
                                    para.showenddate = showenddate = TimeZoneInfo.ConvertTime(createdDate, TimeZoneInfo.Local, TimeZoneHelper.FindSystemTimeZoneByAnyId(userObj.SHOW_TIME_ZONE)).ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }

                            //增加时间格式化
                            DateTime showTempEnd;
                            if (DateTime.TryParse(showenddate, out showTempEnd))
                            {
                                showenddate = showTempEnd.ToString(userObj.GetUserDateTimeFormat());
                            }

                            res.Append(string.Format("<div title=\"" + by + "\" class=\"img_bar_line_light_wms\"><p>{2}</p><i></i><p>{0}<br />{1}</p></div>", status, HtmlEncode(showenddate).Replace(" ", "<br />"), HtmlEncode(showstartdate).Replace(" ", "<br />")));
                        }
                        else
                        {
                            DateTime showTempEnd;
                            if (DateTime.TryParse(showenddate, out showTempEnd))
                            {
                                showenddate = showTempEnd.ToString(userObj.GetUserDateTimeFormat());
                            }

                            // showenddate is empty on this path, so the lower paragraph holds the
                            // status followed by an empty line.
                            res.Append(string.Format("<div title=\"" + by + "\" class=\"img_bar_line_march_wms\"><p>{2}</p><i></i><p>{0}<br />{1}</p></div>", status, HtmlEncode(showenddate).Replace(" ", "<br />"), HtmlEncode(showstartdate).Replace(" ", "<br />")));
                        }
                    }
                    else
                    {
                        // Two non-breaking spaces fill the upper paragraph in place of a start
                        // time.
                        res.Append(string.Format("<div class=\"img_bar_line_wms\"><p>&nbsp;<br />&nbsp;</p><i></i><p>{0}</p></div>", status));
                    }
                }
                res.Append("<input type=\"hidden\" name=\"" + HtmlEncode(name) + "\" id=\"" + HtmlEncode(name) + "\" value=\"" + HtmlEncode(value) + "\" />");
                res.Append("<div style=\"clear:both;\"></div>");
            }
            return new HtmlString(res.ToString());
        }


        /// <summary>
        /// When the model is null, keys stay null and the converter receives null. When the
        /// resolved object is not an IConvertStatus, the list stays empty and an empty string is
        /// returned.
        /// </summary>
        public static string QtStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)
        {
            var propertyValue = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string value = propertyValue == null ? "" : propertyValue.ToString();

            object[] keys = null;
            object modelDTO = htmlHelper.ViewData.Model;
            if (modelDTO != null)
            {
                keys = GetPrimaryKey(modelDTO.GetType(), modelDTO);
            }
            var statusBarParas = new List<StatusBarPara>();
            if (ConvertValueRegister.ResolveConvertValue(attr.StatusBarConvertClass) is IConvertStatus convertService)
            {
                // The list overload's first-step and previous-step rules depend on this order.
                // OrderBy is stable, so steps with equal sort values keep the converter's order.
                statusBarParas = convertService.GetStatusBarParas(attr.StatusBarConvertType, keys).OrderBy(pa => pa.sort).ToList();
            }
            return htmlHelper.QtStatusBar(pi.Name, value, statusBarParas).Value;
        }

        /// <summary>
        /// Mirrors QtStatusBar but asks an IConvertStrongStatus for start/end step records and
        /// renders them with the WMS overload.
        /// </summary>
        public static string QtWmsStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)
        {
            var propertyValue = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string value = propertyValue == null ? "" : propertyValue.ToString();

            object[] keys = null;
            object modelDTO = htmlHelper.ViewData.Model;
            if (modelDTO != null)
            {
                keys = GetPrimaryKey(modelDTO.GetType(), modelDTO);
            }
            var strongStatusBarParas = new List<StrongStatusBarPara>();
            if (ConvertValueRegister.ResolveConvertValue(attr.StatusBarConvertClass) is IConvertStrongStatus convertService)
            {
                strongStatusBarParas = convertService.GetStrongStatusBarParas(attr.StatusBarConvertType, keys).OrderBy(pa => pa.sort).ToList();
            }
            return htmlHelper.QtStatusBar(pi.Name, value, strongStatusBarParas).Value;
        }

        /// <summary>
        /// Treats null as empty before encoding, so the encoded text can sit inside attributes and
        /// element content.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text ?? "");
        }

        /// <summary>
        /// ValidateModelAttribute is checked before OraModelAttribute. Either one, cast to
        /// EFTypeAttribute, supplies the entity type (OraModel) and a DbContext type. The DTO is
        /// mapped onto a new entity and EntityKeyHelper reads the keys from it. Both callers pass
        /// modelDTO.GetType(), so without either attribute the last branch reads values of
        /// properties marked PrimaryKeyAttribute straight from the DTO.
        /// </summary>
        private static object[] GetPrimaryKey(Type dtoType, object modelDTO)
        {
            object[] keys = null;
            if (ReflectionTool.GetCustomAttributeEx<ValidateModelAttribute>(dtoType) != null)
            {
                var attr = ReflectionTool.GetCustomAttributeEx<ValidateModelAttribute>(dtoType);
                var modelTemp = Activator.CreateInstance(((EFTypeAttribute)attr).OraModel);
                // The mapped destination returned by Map is kept as the entity whose keys are
                // read.
                modelTemp = QuantumContexts.Context.Mapper.Map(modelDTO, modelTemp, modelDTO.GetType(), modelTemp.GetType());
                // A fresh context is created per call, handed to EntityKeyHelper with the entity
                // and disposed once the keys are read.
                using (var dbContext = Activator.CreateInstance(((EFTypeAttribute)attr).DbContext) as DbContext)
                {
                    keys = EntityKeyHelper.Instance.GetKeys(modelTemp, dbContext, ((EFTypeAttribute)attr).OraModel);
                }
            }
            else if (ReflectionTool.GetCustomAttributeEx<OraModelAttribute>(dtoType) != null)
            {
                var attr = ReflectionTool.GetCustomAttributeEx<OraModelAttribute>(dtoType);
                var modelTemp = Activator.CreateInstance(((EFTypeAttribute)attr).OraModel);
                modelTemp = QuantumContexts.Context.Mapper.Map(modelDTO, modelTemp, modelDTO.GetType(), modelTemp.GetType());
                using (var dbContext = Activator.CreateInstance(((EFTypeAttribute)attr).DbContext) as DbContext)
                {
                    keys = EntityKeyHelper.Instance.GetKeys(modelTemp, dbContext, ((EFTypeAttribute)attr).OraModel);
                }
            }
            else if (dtoType == modelDTO.GetType())
            {
                keys = dtoType.GetProperties().Where(prop => prop.GetCustomAttribute<PrimaryKeyAttribute>() != null).Select(prop => prop.GetValue(modelDTO)).ToArray();
            }
            return keys;
        }
        /// <summary>
        /// 生成一个进度条
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="max"></param>
        /// <param name="htmlAttributes"></param>
        /// <returns></returns>
        public static HtmlString QtProgressBar(this IHtmlHelper htmlHelper, string name, string type, int value = 0, int max = 100, Dictionary<string, string> htmlAttributes = null)
        {
            // Forwards to the private overload; htmlHelper itself is not used.
            return QtProgressBar(name, type, value, max, htmlAttributes);
        }
        /// <summary>
        /// The id comes from htmlAttributes["id"] when that entry exists and is non-empty;
        /// otherwise name is used. With name "p1" and id "", the id becomes "p1". Other
        /// htmlAttributes entries are ignored.
        /// </summary>
        private static HtmlString QtProgressBar(string name, string type, int value = 0, int max = 100, Dictionary<string, string> htmlAttributes = null)
        {
            string id = htmlAttributes != null ? (htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : (string.Empty)) : string.Empty;
            id = string.IsNullOrEmpty(id) ? name : id;
            // Tokens are replaced with plain text, without encoding. The id fills both the div's
            // id and the jQuery selector that initializes the Kendo widget on that div.
            return new HtmlString(ProgressBar
                 .Replace("$id$", id)
                 .Replace("$type$", type)
                 .Replace("$value$", value.ToString())
                 .Replace("$max$", max.ToString()));
        }

        /// <summary>
        /// The template emits an empty div and a script that turns it into a Kendo progress bar
        /// with a 600 ms animation and min 0. value and max are inserted as bare numeric literals.
        /// </summary>
        private const string ProgressBar = "<div id='$id$'></div>\n                    <script>\n                        $('#$id$').kendoProgressBar({\n                            type: '$type$',\n                            animation: {\n                                duration: 600\n                            },\n                            min: 0,\n                            max: $max$,\n                            value: $value$\n                        });\n                    </script>";
        /// <summary>
        /// The member names match the type values Kendo's progress bar accepts. QtProgressBar takes
        /// type as a string, so pass a member's ToString().
        /// </summary>
        public enum ProgressType
        {
            value,
            percent,
            chunk
        }
    }
}
