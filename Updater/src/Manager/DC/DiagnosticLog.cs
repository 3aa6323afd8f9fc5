/*
 * Request body shape for the diagnostic-log endpoint, plus the relative path that DCProtocol
 * appends to the gateway base URL.
 */
using System;

namespace Updater.Manager.DC
{
    public class DiagnosticLog
    {
        public static string url = "/diagnostic-log";
        [Serializable]
        public class Request
        {
            /// <summary>
            /// Json.NET writes these lowercase property names as the JSON keys, so renaming one
            /// changes what the server receives.
            /// </summary>
            public string project
            {
                get; set;
            }

            public string type
            {
                get;
                set;
            }
            public string phase
            {
                get;
                set;
            }
            public int code
            {
                get;
                set;
            }
            public string message
            {
                get;
                set;
            }
            /// <summary>
            /// Unsigned, so it serializes as a non-negative number; DoDiagnosticLog defaults it to
            /// 0.
            /// </summary>
            public uint uid
            {
                get;
                set;
            }
            public string tag1
            {
                get;
                set;
            }
            public string tag2
            {
                get;
                set;
            }
            public string tag3
            {
                get;
                set;
            }
        }
    }
}
