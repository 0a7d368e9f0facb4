/*
 * Declares an exception that the exception filter answers with an empty 404, plus four empty
 * marker attributes that carry no data.
 */
using System;
namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    public class ApiInterfaceNotFoundException : Exception
    {
        public ApiInterfaceNotFoundException(string message = "unauthorized api") : base(message)
        {

        }

    }

    public class IgnoreLogging : Attribute
    {

    }

    public class WebApiAuthAttr : Attribute
    {

    }
    public class IgnoreAntiForgery : Attribute
    {

    }
    public class IgnoreLastDate : Attribute
    {

    }
}
