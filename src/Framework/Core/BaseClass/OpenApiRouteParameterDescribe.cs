/*
 * Builds parameter descriptions for routes: GetRouteParameters yields one entry per controller
 * parameter or property, and MakeChildParameters adds detail to each entry by its type code. Enums
 * get their members written into the description. Arrays get an entry for their element type.
 * Objects, and arrays of objects, are expanded by calling GetRouteParameters again on their
 * properties, so the two methods recurse through the type graph. _expandingTypes is shared by that
 * recursion. Context must be set before any ControllerParameterDescriptor is described, because
 * its XML comment is looked up on Context.ActionDescriptor.MethodInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Quantum.Framework.Core.BaseClass.Filerts;
using Quantum.Framework.Core.BaseClass.Model;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Newtonsoft.Json;

namespace Quantum.Framework.Core.BaseClass
{
    public class OpenApiRouteParameterDescribe
    {
        protected RouteDescribeFilterContext Context { get; set; }

        /// <summary>
        /// The object types being expanded on the current path, so a type that holds itself (a
        /// tree or parent link) is not expanded again.
        /// </summary>
        private readonly HashSet<Type> _expandingTypes = new HashSet<Type>();

        /// <summary>
        /// This is an iterator, so nothing runs until the result is enumerated. An unsupported TIn
        /// therefore throws only then, not when the method is called.
        /// </summary>
        protected IEnumerable<RouteParameterDescribeInfo> GetRouteParameters<TIn>(IEnumerable<TIn> parameterDic)
        {
            // Null or empty input yields no entries. Count() enumerates the input once before the
            // loop enumerates it again.
            if (parameterDic == null || parameterDic.Count() == 0)
            {
                yield break;
            }
            foreach (var item in parameterDic)
            {
                var name = "";
                var description = "";
                string ConvertValueTypeString = null;
                Type PropType = null;
                if (item is ControllerParameterDescriptor mParameters)
                {
                    name = mParameters.Name;
                    description = XmlCommentHelperExtensions.GetXmlCommentDescribe(Context.ActionDescriptor.MethodInfo, name);
                    PropType = mParameters.ParameterType;
                }
                else if (item is PropertyInfo mProperty)
                {
                    name = mProperty.Name;
                    description = XmlCommentHelperExtensions.GetXmlCommentDescribe(mProperty, "summary");
                    PropType = mProperty.PropertyType;
                    if (mProperty.GetCustomAttribute<ConvertValueAttribute>() != null)
                    {
                        // Only properties marked with ConvertValueAttribute carry a value here,
                        // and that value is the full name of the declaring type, not of the
                        // property type. All other entries leave it null.
                        ConvertValueTypeString = mProperty.DeclaringType.FullName;
                    }
                }
                else
                {
                    throw new ArgumentException("parameterDic,传值错误!!, "+typeof(TIn).FullName + "此类型没有处理值!");
                }

                // IsRequire is false only when TypeHelper.IsAssignableFrom matches the type
                // against the open Nullable<> type.
                var parameterInfo = new RouteParameterDescribeInfo
                {
                    Name = name,
                    Description = description,
                    Type = TypeHelper.GetQuantumOpenApiTypeCode(PropType),
                    IsRequire = !TypeHelper.IsAssignableFrom(PropType, typeof(Nullable<>)),
                    ConvertValueTypeString = ConvertValueTypeString
                };
                // Children are filled in before the entry is yielded, so the caller always
                // receives a fully expanded entry.
                MakeChildParameters(parameterInfo, PropType);
                yield return parameterInfo;
            }

        }

        protected void MakeChildParameters(RouteParameterDescribeInfo routeParameter, Type type)
        {
            switch (routeParameter.Type)
            {
                case QuantumOpenApiTypeCode.Enum:
                    {
                        // The new description keeps the old one first, then a blank line, then the
                        // enum type's summary followed by ";" when that summary is not empty, then
                        // one line per member.
                        var strBuilder = new StringBuilder();
                        var typeStr = XmlCommentHelperExtensions.GetXmlCommentDescribe(type, "summary");
                        strBuilder.AppendLine(routeParameter.Description);
                        strBuilder.AppendLine();
                        if (!string.IsNullOrEmpty(typeStr))
                        {
                            strBuilder.AppendLine(typeStr + ";");
                        }

                        Type typeCode = Enum.GetUnderlyingType(type);

                        var enumNames = Enum.GetNames(type);

                        foreach (var item in enumNames)
                        {
                            FieldInfo field = type.GetField(item);
                            var value = field.GetValue(null);
                            // Each value is converted to the underlying type, so it prints as a
                            // number rather than a member name. For a member A = 1 the line reads
                            // "值:1,描述:A,<field summary>;".
                            value = Convert.ChangeType(value, typeCode);
                            strBuilder.AppendLine(string.Format("值:{0},描述:{1},{2};", value, item, GeFiledDescribes(type, item)));
                        }
                        routeParameter.Description = strBuilder.ToString();

                    }
                    break;
                case QuantumOpenApiTypeCode.File:
                    break;
                case QuantumOpenApiTypeCode.Array:
                case QuantumOpenApiTypeCode.Object:

                    Type arrayType = type;

                    if (routeParameter.Type == QuantumOpenApiTypeCode.Array)
                    {
                        // For T[] the element type is T. For a non-array type such as List<int>,
                        // GetElementType returns null and the first generic argument, int, is
                        // used.
                        arrayType = arrayType.GetElementType();
                        if (arrayType == null)
                        {
                            arrayType = type.GetGenericArguments()[0];
                        }

                        QuantumOpenApiTypeCode itemTypeCode = TypeHelper.GetQuantumOpenApiTypeCode(arrayType);

                        if (itemTypeCode != QuantumOpenApiTypeCode.Object)
                        {

                            // A non-object element gets one unnamed child entry. The recursive
                            // call below lets enum elements get their member list and nested
                            // arrays get their own element entry.
                            routeParameter.ChildParameters = new RouteParameterDescribeInfo[] {
                                new RouteParameterDescribeInfo
                                {
                                    Type=itemTypeCode,
                                    IsRequire=!TypeHelper.IsAssignableFrom(arrayType,typeof(Nullable<>)),
                                    Description=string.Format("数组类型,{0}",itemTypeCode),
                                    Name=""
                                }
                            };
                            MakeChildParameters(routeParameter.ChildParameters[0], arrayType);
                            break;
                        }
                    }
                    // Objects, and arrays whose elements are objects, expand into their properties
                    // through GetRouteParameters. Only properties with both a getter and a setter
                    // are listed, and those without JsonIgnore. A type already being expanded
                    // further up gets no child entries.
                    if (!_expandingTypes.Add(arrayType))
                    {
                        break;
                    }
                    try
                    {
                        // ToArray forces the lazy GetRouteParameters to run inside this try block,
                        // while arrayType is still in _expandingTypes. A deferred enumeration
                        // would run after the finally block had removed it, and the self-reference
                        // guard would not apply.
                        routeParameter.ChildParameters = GetRouteParameters(arrayType.GetProperties().Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(JsonIgnoreAttribute)))).ToArray();
                    }
                    finally
                    {
                        // The type is removed once its expansion ends, so the same type may still
                        // be expanded again on a sibling path.
                        _expandingTypes.Remove(arrayType);
                    }
                    break;

            }
        }

        /// <summary>
        /// Returns the XML summary of the named field.
        /// </summary>
        protected string GeFiledDescribes(Type type, string name)
        {
            var filed = type.GetField(name);
            // The field is declared on a type other than the one asked about, and object is
            // involved either as the field type or as the type itself. In that case an empty
            // description is returned instead of a summary.
            if (filed != null && filed.DeclaringType != null && filed.DeclaringType != type)
            {
                //针对枚举 隐藏字段 的判断
                if (filed.FieldType == typeof(object) || type == typeof(object))
                {
                    return "";
                }
            }
            var typeStr = XmlCommentHelperExtensions.GetXmlCommentDescribe(filed, "summary");
            return typeStr;
        }

    }
}
