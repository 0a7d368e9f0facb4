/*
 * Exposes an HTTP GET endpoint that looks up a type by name, finds one of its properties, and
 * returns the key/name pairs declared by that property's ConvertValueAttribute.
 */
using Microsoft.AspNetCore.Mvc;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System.Collections.Generic;
using System.Reflection;

namespace Quantum.Framework.Core.BaseClass.Controllers
{
    public class OpenApiController : Controller
    {
        [Route("/OpenApi/GetConvertValue"), HttpGet]
        public Dictionary<string,string> GetConvertValue(string type,string name)
        {
            // An empty dictionary is returned if the type or property is not found, if the
            // attribute is absent, or if the attribute yields null. A null name is treated as an
            // empty string.
            return TypeHelper.GetType(type)?.GetProperty(name ?? "")?.GetCustomAttribute<ConvertValueAttribute>()?.GetKeyNameDictionary()??new Dictionary<string, string>();
        }
    }
}
