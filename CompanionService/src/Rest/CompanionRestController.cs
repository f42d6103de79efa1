/*
 * Exposes the companion service over HTTP as a Grapevine REST resource. It maps URL routes for the
 * service, attached devices, lookup and network setup, and PC/SC readers onto calls into the
 * shared Globals objects. Each handler logs the request, takes a handle from the URL path
 * segments, looks up the target, runs the operation and finishes through a SendResponse helper,
 * which adds CORS headers, sets the JSON content type and writes the body. Device handlers keep a
 * fixed order: find the device, open its Direct link, run the operation, capture any error text,
 * then release or close the link before replying. Lookup and setup handlers share one global
 * session slot guarded by a lock, and failures use statuses from the HttpCode enum with a JSON
 * "Result" body.
 */
using CompanionService.Common;
using CompanionService.DeviceObjects;
using CompanionService.LookupSetup;
using CompanionService.Pcsc;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaNix.LibCs;
using System;
using System.Web;

namespace CompanionService.Rest
{
    /// <summary>
    /// Grapevine finds this class through the RestResource attribute and sends requests to the
    /// methods marked with RestRoute, matching on method and PathInfo.
    /// </summary>
    [RestResource]
    public class CompanionRestController
    {
        /// <summary>
        /// Per-instance logger, tagged with the value the static counter had when this instance was
        /// constructed.
        /// </summary>
        Logger logger;
        /// <summary>
        /// Shared by all instances and incremented once per constructor call, so each controller's
        /// logger gets a distinct tag: the first gets "0", the second "1", and so on.
        /// </summary>
        static int instance;

        #region HTTP tools

        /// <summary>
        /// Lets a browser page from any origin read the replies and send the listed request
        /// headers. SendResponse(string) calls this, so every reply that passes through it carries
        /// these headers.
        /// </summary>
        void AddCORS(IHttpContext context)
        {
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
        }

        /// <summary>
        /// Every other SendResponse overload ends here. It does not touch the status code, so a
        /// reply keeps whatever status a caller set earlier, or the server default when none was
        /// set.
        /// </summary>
        IHttpContext SendResponse(IHttpContext context, string payload)
        {
            AddCORS(context);
            // Every body is labelled as JSON, including the empty body of the OPTIONS reply.
            context.Response.AddHeader("Content-Type", "application/json");
            context.Response.SendResponse(payload);
            return context;
        }

        /// <summary>
        /// Answers CORS preflight requests with status 200, the allowed methods and request
        /// headers, and an empty body.
        /// </summary>
        IHttpContext SendResponseOptions(IHttpContext context)
        {
            logger.debug("Send OPTIONS");

            context.Response.StatusCode = HttpStatusCode.Ok;
            context.Response.StatusDescription = "OK";
            context.Response.AddHeader("Content-Type", "application/json");
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.AddHeader("Access-Control-Allow-Methods", "OPTIONS, GET, POST, PUT, DELETE");
            context.Response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept, Authorization");

            // An empty payload keeps the preflight reply bodiless, while SendResponse still adds
            // its common headers.
            return SendResponse(context, "");
        }

        /// <summary>
        /// Serialises the object through its ToString, so the JSON shape comes from the
        /// JsonableObject implementation. RestResponse derives from JsonableObject, but a value
        /// typed as RestResponse binds to the more specific RestResponse overload instead, and that
        /// overload also sets the status code.
        /// </summary>
        IHttpContext SendResponse(IHttpContext context, JsonableObject payload)
        {
            return SendResponse(context, payload.ToString());
        }

        /// <summary>
        /// Replies with the body {"Result": successMsg}, which defaults to "success". The status
        /// code is left unchanged, so it stays at the server default unless set earlier.
        /// </summary>
        IHttpContext SendResponseSuccess(IHttpContext context, string successMsg = null)
        {
            if (successMsg == null)
                successMsg = "success";
            var response = new JObject(new JProperty("Result", successMsg));
            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        /// <summary>
        /// Sets the HTTP status from the enum value and builds both the reason phrase and the JSON
        /// body from the same inputs. With no message, Not_Found gives 404 "Not Found" and the body
        /// {"Result": "error"}. With the message "Device is already bound", the reason phrase and
        /// the Result field both carry that text, so callers pass human-readable messages.
        /// </summary>
        IHttpContext SendResponseError(IHttpContext context, HttpCode code, string errorMsg = null)
        {
            string statusCode;
            if (errorMsg == null)
            {
                // Underscores in enum names become spaces, so Device_Not_Ready turns into the
                // reason phrase "Device Not Ready".
                statusCode = code.ToString().Replace('_', ' ');
                errorMsg = "error";
            }
            else
            {
                statusCode = errorMsg.Replace('_', ' ');
            }
            logger.debug("Error response, code {0}, message {1}", code, errorMsg);
            var response = new JObject(new JProperty("Result", errorMsg));
            // The enum values are the numeric HTTP codes, so the cast gives the code directly,
            // including the non-standard 498 and 499.
            context.Response.StatusCode = (HttpStatusCode)code;
            context.Response.StatusDescription = statusCode;
            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        /// <summary>
        /// Turns a boolean outcome into either the default success reply or an error with the given
        /// code. errorMsg is used only when success is false.
        /// </summary>
        IHttpContext SendResponseSuccessOrError(IHttpContext context, bool success, HttpCode errorCode, string errorMsg = null)
        {
            if (success)
                return SendResponseSuccess(context);
            else
                return SendResponseError(context, errorCode, errorMsg);
        }

        /// <summary>
        /// Sends a prebuilt RestResponse: the status code and reason phrase come from its Code, and
        /// the body from Content. Unlike SendResponseError, the message never reaches the status
        /// line; it appears only in the body's Message field.
        /// </summary>
        IHttpContext SendResponse(IHttpContext context, RestResponse response)
        {
            context.Response.StatusCode = (HttpStatusCode)response.Code;
            context.Response.StatusDescription = response.Code.ToString().Replace('_', ' ');
            return SendResponse(context, response.Content);
        }

        /// <summary>
        /// Carries an outcome from helper code back to a route handler, so the handler can reply
        /// without knowing how the failure arose. Outside code cannot set the fields, so instances
        /// come from the static factories.
        /// </summary>
        public class RestResponse : JsonableObject
        {
            /// <summary>
            /// Success and both Error factories always set this field. A RestResponse built any
            /// other way keeps the default value 0.
            /// </summary>
            HttpCode code;
            string message;

            public HttpCode Code
            {
                get { return code; }
            }

            /// <summary>
            /// Builds the body each time it is read. A code of OK gives {"Result": "success"} and
            /// ignores any message. Any other code gives {"Result": "error"}, plus a "Message"
            /// field when the message is non-empty.
            /// </summary>
            public string Content
            {
                get
                {
                    JObject response;
                    if (code == HttpCode.OK)
                        response = new JObject(new JProperty("Result", "success"));
                    else if (!string.IsNullOrEmpty(message))
                        response = new JObject(
                            new JProperty("Result", "error"),
                            new JProperty("Message", message)
                        );
                    else
                        response = new JObject(new JProperty("Result", "error"));
                    // Indented formatting yields multi-line JSON, matching the other reply
                    // builders in this class.
                    return JsonConvert.SerializeObject(response, Formatting.Indented);
                }
            }


            public static RestResponse Success()
            {
                return new RestResponse()
                {
                    code = HttpCode.OK
                };
            }

            /// <summary>
            /// Logs the numeric code and the message at trace level before building the response;
            /// for example, the default Error() logs "Error response: 422/Invalid data".
            /// </summary>
            public static RestResponse Error(HttpCode code, string message)
            {
                Logger.Trace("Error response: {0}/{1}", (int)code, message);
                return new RestResponse()
                {
                    code = code,
                    message = message
                };
            }

            /// <summary>
            /// Shortcut for input that parsed but cannot be used: status 422 with the given text,
            /// which defaults to "Invalid data".
            /// </summary>
            public static RestResponse Error(string message = "Invalid data")
            {
                return Error(HttpCode.Unprocessable_Entity, message);
            }
        }

        /// <summary>
        /// Statuses the controller can send, each valued at its HTTP number so a cast to
        /// HttpStatusCode works, and each name becomes a reason phrase once underscores are
        /// replaced by spaces. 498 and 499 are not standard codes: the device routes send
        /// Device_Not_Ready when the device link cannot be opened and Device_Error when an
        /// operation on an opened device fails.
        /// </summary>
        public enum HttpCode
        {
            OK = 200,                       ///< Standard response for successful HTTP requests
            Bad_Request = 400,              ///< The server cannot or will not process the request due to an apparent client error
            Unauthorized = 401,             ///< Authentication is required and has failed or has not yet been provided
            Forbidden = 403,                ///< The request was a valid request, but the server is refusing to respond to it
            Not_Found = 404,                ///< The requested resource could not be found but may be available again in the future
            Method_Not_Allowed = 405,       ///< A request was made of a resource using a request method not supported by that resource
            Not_Acceptable = 406,           ///< The requested resource can only generate content not acceptable according to the Accept headers sent in the request
            Conflict = 409,                 ///< Indicates that the request could not be processed because of conflict in the request, such as an edit conflict between multiple simultaneous updates
            Gone = 410,                     ///< Indicates that the resource requested is no longer available and will not be available again
            Unprocessable_Entity = 422,     ///< The request was well-formed but was unable to be followed due to semantic errors
            Device_Not_Ready = 498,         ///< Device error: not ready
            Device_Error = 499,             ///< Device error: processing failed
            Internal_Server_Error = 500,    ///< A generic error message, given when an unexpected condition was encountered and no more specific message
            Service_Unavailable = 503,      ///< The server is currently unable to handle the request due to a temporary overloading or maintenance
        }

        #endregion

        #region Private tools

        /// <summary>
        /// The post-increment reads the counter and then advances it, so logger tags start at 0.
        /// </summary>
        public CompanionRestController()
        {
            logger = new Logger(this, instance++.ToString());
        }

        /// <summary>
        /// Removes every slash, not only the trailing one. URL path segments keep their trailing
        /// slash, so the segment "abc/" becomes "abc".
        /// </summary>
        string StripSlashes(string s)
        {
            return s.Replace("/", "");
        }

        #endregion

        #region Service routes

        /// <summary>
        /// Liveness check on GET, POST or PUT that replies with plain success and does no other
        /// work.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/service/ping")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/service/ping")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = "/service/ping")]
        public IHttpContext GetServicePing(IHttpContext context)
        {
            logger.trace("{0} /service/ping", context.Request.HttpMethod);

            return SendResponseSuccess(context);
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/service/system")]
        public IHttpContext GetServiceSystem(IHttpContext context)
        {
            logger.trace("{0} /service/system", context.Request.HttpMethod);

            return SendResponse(context, Globals.Service.GetSystem());
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/service/versions")]
        public IHttpContext GetServiceVersions(IHttpContext context)
        {
            logger.trace("{0} /service/versions", context.Request.HttpMethod);

            return SendResponse(context, Globals.Service.GetVersions());
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/service/settings")]
        public IHttpContext GetServiceSettings(IHttpContext context)
        {
            logger.trace("{0} /service/settings", context.Request.HttpMethod);

            return SendResponse(context, Globals.Service.GetSettings());
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/service/ui")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = "/service/ui")]
        public IHttpContext PutServiceUi(IHttpContext context)
        {
            logger.trace("{0} /service/ui", context.Request.HttpMethod);

            // The request body is read as text and passed to the service. A false result becomes
            // 406 "Not Acceptable" with the body {"Result": "error"}, because no message is
            // supplied.
            return SendResponseSuccessOrError(context, Globals.Service.Ui(CompanionRestCommands.RequestToString(context.Request)), HttpCode.Not_Acceptable);
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/service/control")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = "/service/control")]
        public IHttpContext PutServiceControl(IHttpContext context)
        {
            logger.trace("{0} /service/control", context.Request.HttpMethod);

            // Same contract as the UI route: body text goes in, a boolean comes back, and failure
            // gives 406.
            return SendResponseSuccessOrError(context, Globals.Service.Control(CompanionRestCommands.RequestToString(context.Request)), HttpCode.Not_Acceptable);
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/service")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/service")]
        public IHttpContext GetService(IHttpContext context)
        {
            logger.trace("{0} /service", context.Request.HttpMethod);

            // The string form of the whole service object is the reply body, sent with the default
            // status.
            return SendResponse(context, Globals.Service.ToString());
        }

        #endregion

        #region Device related routes

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/utilities/firmware-info")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = "/utilities/firmware-info")]
        public IHttpContext GetServiceFirmwareInfo(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /utilities/firmware-info", context.Request.HttpMethod);

            RestResponse error;
            // CreateFromRequest returns null on failure and fills error with a ready-made
            // response, which is sent as is, status included.
            var file = CompanionRestCommands.FirmwareFile.CreateFromRequest(context.Request, out error);
            if (file == null)
                return SendResponse(context, error);

            // The file is released right after its content is parsed and before either reply, so
            // the success and failure paths both free it exactly once.
            var output = CompanionRestCommands.GetFirmwareInfo(file.Content, out error);
            file.Release();

            if (output == null)
                return SendResponse(context, error);

            return SendResponse(context, output);
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/utilities/list-serial-ports")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/utilities/list-serial-ports")]
        public IHttpContext ListSerialPorts(IHttpContext context)
        {
            logger.trace("{0} /utilities/list-serial-ports", context.Request.HttpMethod);

            // The serial port list is built for each request and sent as the body.
            return SendResponse(context, CompanionRestCommands.GetSerialPortList());
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/devices")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/devices")]
        public IHttpContext GetDevices(IHttpContext context)
        {
            logger.trace("{0} /devices", context.Request.HttpMethod);

            // The string form of the device collection is sent as the body, so the list reflects
            // the devices known at the moment of the request.
            return SendResponse(context, Globals.Devices.ToString());
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+$")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+$")]
        public IHttpContext GetDevice(IHttpContext context)
        {
            // For "/device/abc" the segments are "/", "device/" and "abc", so the last one is the
            // handle. StripSlashes changes nothing here but keeps the extraction the same as in
            // the other routes.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 1]);
            logger.trace("{0} /device/{1}", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            // An unknown handle gives 410 Gone rather than 404; every device route uses this
            // status for a missing device.
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            return SendResponse(context, device.ToString());
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/start$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/start$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/start$")]
        public IHttpContext PostDeviceReaderStart(IHttpContext context)
        {
            // The handle sits three segments from the end. "/device/abc/reader/start" splits into
            // "/", "device/", "abc/", "reader/", "start", so Length is 5 and index 2 gives "abc/",
            // which is stripped to "abc".
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
            logger.trace("{0} /device/{1}/reader/start", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            // Open must succeed before anything uses device.Direct.Control. If it fails, the
            // handler returns 498 without calling Release, because nothing was opened.
            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            ok = device.Direct.Control.ReaderStart();

            // Released whatever ReaderStart returned, so the link opened above is handed back
            // before the reply is written.
            device.Direct.Release();

            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error);
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/stop$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/stop$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/reader/stop$")]
        public IHttpContext PostDeviceReaderStop(IHttpContext context)
        {
            // Same segment layout as reader/start: index Length - 3 is the handle.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
            logger.trace("{0} /device/{1}/reader/stop", context.Request.HttpMethod, handle);

            Device device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            // Same open, act, release order as reader/start; only the control call differs.
            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            ok = device.Direct.Control.ReaderStop();

            device.Direct.Release();

            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error);
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/config/specific$")]
        public IHttpContext GetDeviceConfigSpecific(IHttpContext context)
        {
            // "/device/abc/config/specific" has five segments, so the handle is again at Length -
            // 3.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
            logger.trace("{0} /device/{1}/config/specific", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            var response = device.ReadDeviceSpecificConfig();
            // The error text is captured before Release, while this request still holds the
            // device, and it is used only when response is null.
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            // A null result means the read failed; the reply is then 499 with the guessed text as
            // both reason phrase and Result.
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }

        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/config/specific$")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/config/specific$")]
        public IHttpContext PutDeviceConfigSpecific(IHttpContext context)
        {
            // Five segments again, so the handle is at Length - 3.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 3]);
            logger.trace("{0} /device/{1}/config/specific", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            bool deviceClosed;
            CompanionRestData.ConfigInfo info;
            string error;

            // Writes the body as configuration restricted to individual settings. WriteConfig
            // reports through deviceClosed whether the link was closed during the write, and in
            // that case the handler calls Close instead of Release.
            ok = device.WriteConfig(CompanionRestCommands.RequestToString(context.Request), Device.WriteConfigFlags.WriteOnlyIndividuals, out deviceClosed, out info, out error);
            if (deviceClosed)
                device.Direct.Close();
            else
                device.Direct.Release();
            // The write outcome is checked only after the link has been closed or released, so the
            // link is handed back on failure too.
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Error, error);

            // Success returns only {"Result": "success"}; the ConfigInfo filled in by WriteConfig
            // is not sent, unlike the full config routes.
            return SendResponseSuccess(context);
        }

        /// <summary>
        /// Reads the optional "specific" query parameter. An absent or empty value, or "discard",
        /// leaves preserveFlag false and returns true; "preserve" sets it true; any other value
        /// returns false so the caller can reject the request. For "?specific=keep" the result is
        /// false, and the config routes answer 405.
        /// </summary>
        bool ProcessConfigSpecificFlag(IHttpContext context, out bool preserveFlag)
        {
            preserveFlag = false;
            if (!string.IsNullOrEmpty(context.Request.Url.Query))
            {
                // ParseQueryString accepts the leading '?' that Url.Query includes.
                var queryStringVars = HttpUtility.ParseQueryString(context.Request.Url.Query);
                var queryStringValue = queryStringVars.Get("specific");
                if (!string.IsNullOrEmpty(queryStringValue))
                {
                    logger.trace("\tspecific={0}", queryStringValue);
                    // Matching is exact and case-sensitive, so "Preserve" goes to the default
                    // branch and is rejected.
                    switch (queryStringValue)
                    {
                        case "preserve":
                            preserveFlag = true;
                            break;
                        case "discard":
                            break;
                        default:
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One handler serves both /config and /registers, under PUT and POST, with the same write
        /// behaviour.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/config$")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/config$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/registers$")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/registers$")]
        public IHttpContext PutDeviceConfig(IHttpContext context)
        {
            // "/device/abc/config" splits into "/", "device/", "abc/", "config", so the handle is
            // at index Length - 2.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/config", context.Request.HttpMethod, handle);

            bool preserveFlag;
            // The query parameter is checked before the device is looked up or opened, so a bad
            // value fails with 405 and never touches the device.
            if (!ProcessConfigSpecificFlag(context, out preserveFlag))
                return SendResponseError(context, HttpCode.Method_Not_Allowed);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Starts with no flags; PreserveIndividuals is the only flag this handler can add, and
            // only when the query asks to preserve.
            var flags = (Device.WriteConfigFlags)0;
            if (preserveFlag)
                flags |= Device.WriteConfigFlags.PreserveIndividuals;

            bool deviceClosed;
            CompanionRestData.ConfigInfo info;
            string error;

            // The request body is written as the configuration, with the flags chosen from the
            // query string.
            ok = device.WriteConfig(CompanionRestCommands.RequestToString(context.Request), flags, out deviceClosed, out info, out error);
            // When WriteConfig has closed the link, the handler closes it as well; otherwise it
            // releases the link opened above.
            if (deviceClosed)
                device.Direct.Close();
            else
                device.Direct.Release();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Error, error);

            // The ConfigInfo produced by the write becomes the success body.
            return SendResponse(context, info.ToString());
        }

        [RestRoute(HttpMethod = HttpMethod.DELETE, PathInfo = @"^/device/[-_0-9A-Za-z]+/config$")]
        [RestRoute(HttpMethod = HttpMethod.DELETE, PathInfo = @"^/device/[-_0-9A-Za-z]+/registers$")]
        public IHttpContext DeleteDeviceConfig(IHttpContext context)
        {
            // Same segment layout as the PUT route, so the handle is at Length - 2.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/config", context.Request.HttpMethod, handle);

            bool preserveFlag;
            if (!ProcessConfigSpecificFlag(context, out preserveFlag))
                return SendResponseError(context, HttpCode.Method_Not_Allowed);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            var flags = (Device.WriteConfigFlags)0;
            if (preserveFlag)
                flags |= Device.WriteConfigFlags.PreserveIndividuals;

            bool deviceClosed;
            CompanionRestData.ConfigInfo info;
            string error;

            // Takes no request body. It blanks the configuration with the same preserve option and
            // ends with the same close-or-release choice as a write.
            ok = device.BlankConfig(flags, out deviceClosed, out info, out error);
            if (deviceClosed)
                device.Direct.Close();
            else
                device.Direct.Release();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Error, error);

            // As with a write, the resulting ConfigInfo is returned on success.
            return SendResponse(context, info.ToString());
        }




        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/load-config$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/load-config$")]
        public IHttpContext PostDeviceLoadConfig(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/load-config", context.Request.HttpMethod, handle);

            bool preserveFlag;
            if (!ProcessConfigSpecificFlag(context, out preserveFlag))
                return SendResponseError(context, HttpCode.Method_Not_Allowed);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            logger.debug("Retrieving config...");
            CompanionRestCommands.ConfigDataFile file;
            RestResponse error;
            // The uploaded file is parsed before the device is opened, so a malformed upload is
            // rejected without touching the device.
            file = CompanionRestCommands.ConfigDataFile.CreateFromRequest(context.Request, out error);
            if (file == null)
                return SendResponse(context, error);

            var ok = device.Direct.Open();
            if (!ok)
            {
                // On a failed open the file is freed here, because the normal release further down
                // is never reached.
                file.Release();
                return SendResponseError(context, HttpCode.Device_Not_Ready);
            }

            var flags = (Device.WriteConfigFlags)0;
            if (preserveFlag)
                flags |= Device.WriteConfigFlags.PreserveIndividuals;

            bool deviceClosed;
            CompanionRestData.ConfigInfo info;
            string errorMessage;

            // The parsed file content is loaded with the flags chosen from the query string.
            ok = device.LoadConfig(file.Content, flags, out deviceClosed, out info, out errorMessage);
            // The file is freed before the link is closed or released and before either reply, so
            // every path after a successful CreateFromRequest releases it once.
            file.Release();
            if (deviceClosed)
                device.Direct.Close();
            else
                device.Direct.Release();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Error, errorMessage);

            return SendResponse(context, info.ToString());
        }




        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/atecc$")]
        public IHttpContext PutDeviceAtecc(IHttpContext context)
        {
            // "/device/abc/atecc" has four segments, so the handle is at Length - 2.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/atecc", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // The request body is passed as a whole. On failure the reply is 499, with the guessed
            // error text as both reason phrase and Result.
            ok = device.WriteAtecc(CompanionRestCommands.RequestToString(context.Request));
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (ok)
                return SendResponseSuccess(context);
            else
                return SendResponseError(context, HttpCode.Device_Error, error);
        }

        [RestRoute(HttpMethod = HttpMethod.DELETE, PathInfo = @"^/device/[-_0-9A-Za-z]+/atecc$")]
        public IHttpContext DeleteDeviceAtecc(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/atecc", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Blanking takes no request body, only the opened device.
            ok = device.BlankAtecc();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (ok)
                return SendResponseSuccess(context);
            else
                return SendResponseError(context, HttpCode.Device_Error, error);
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/atecc$")]
        public IHttpContext GetDeviceAtecc(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/atecc", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Reads the public keys; a null result marks a failure and selects the 499 reply.
            var response = device.ReadAteccPublicKeys();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/data")]
        public IHttpContext GetDeviceData(IHttpContext context)
        {
            // The handle is read two segments from the end, which fits a path that ends at "data",
            // such as "/device/abc/data".
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/data", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // ReadData returns null on failure, which selects the 499 reply with the guessed error
            // text.
            var response = device.ReadData();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/stats$")]
        public IHttpContext GetDeviceStats(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/stats", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Statistics follow the same rule: null means failure, and anything else is sent as
            // the body.
            var response = device.ReadStatistics();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }



        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/ui$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/ui$")]
        public IHttpContext PutDeviceUi(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/ui", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // WriteUi receives the raw body text. Its boolean result chooses the reply, and the
            // guessed error text appears only on failure.
            ok = device.WriteUi(CompanionRestCommands.RequestToString(context.Request));
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
        }

        [RestRoute(HttpMethod = HttpMethod.DELETE, PathInfo = @"^/device/[-_0-9A-Za-z]+/ui$")]
        public IHttpContext DeleteDeviceUi(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/ui", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Deleting the UI turns automatic sequences back on; no call removes UI content
            // directly.
            ok = device.Direct.Control.SetAutoSequences(true);
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
        }



        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/wink$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/wink$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/wink$")]
        public IHttpContext PostDeviceWink(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/wink", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Wink is a direct control call; as in the other routes, the guessed error text is
            // taken before Release.
            ok = device.Direct.Control.Wink();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset$")]
        public IHttpContext PostDeviceReset(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/reset", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Reset ends with Close rather than Release, as do reset-bootloader and load-firmware,
            // so no open link is kept across the reset.
            ok = device.Direct.Control.Reset();
            device.Direct.Close();
            // No error text is passed, so a failure replies 499 "Device Error" with the body
            // {"Result": "error"}.
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error);
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/reset-bootloader$")]
        public IHttpContext PostDeviceResetDfu(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/reset-bootloader", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Goes through the Dfu interface instead of Control, and the link is then closed in
            // the same way as after a normal reset.
            ok = device.Direct.Dfu.ResetInDFU();
            device.Direct.Close();
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error);
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/power-info$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/power-info$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/power-info$")]
        public IHttpContext GetDevicePowerInfo(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/power-info", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Power information is read only from an opened device; null selects the 499 reply.
            var response = device.ReadPowerInfo();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/bootloader-info$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/bootloader-info$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/bootloader-info$")]
        public IHttpContext GetDeviceBootloaderInfo(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/bootloader-info", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Bootloader information follows the same open, read, capture, release order.
            var response = device.ReadBootloaderInfo();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/firmware-info$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/firmware-info$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/device/[-_0-9A-Za-z]+/firmware-info$")]
        public IHttpContext GetDeviceFirmwareInfo(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/firmware-info", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            // Firmware information is read from the device itself, unlike
            // /utilities/firmware-info, which parses an uploaded file.
            var response = device.ReadFirmwareInfo();
            var error = device.GuessErrorMessage();
            device.Direct.Release();
            if (response == null)
                return SendResponseError(context, HttpCode.Device_Error, error);

            return SendResponse(context, response);
        }



        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/load-firmware$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/load-firmware$")]
        public IHttpContext PostDeviceLoadFirmware(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/load-firmware", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            logger.debug("Retrieving firmware...");
            CompanionRestCommands.FirmwareFile file;
            RestResponse error;
            // The image is parsed before the device is opened, so a bad upload is rejected without
            // any device access.
            file = CompanionRestCommands.FirmwareFile.CreateFromRequest(context.Request, out error);
            if (file == null)
                return SendResponse(context, error);

            var ok = device.Direct.Open();
            if (!ok)
            {
                // The file is freed on a failed open because the release after loading is not
                // reached.
                file.Release();
                return SendResponseError(context, HttpCode.Device_Not_Ready);
            }

            logger.debug("Loading firmware...");
            bool skipped;
            // On failure, LoadFirmware fills the reused error variable with the RestResponse that
            // becomes the reply, status included. skipped marks a load that was not needed; the
            // reply then reads "success (already up to date)".
            ok = device.LoadFirmware(file.Content, out skipped, out error);
            // Close rather than Release after a firmware load. The file is freed next, on both the
            // success and failure paths.
            device.Direct.Close();
            file.Release();
            if (ok)
            {
                if (skipped)
                {
                    logger.debug("Load firmware skipped (already up to date)");
                    return SendResponseSuccess(context, "success (already up to date)");
                }
                else
                {
                    logger.debug("Load firmware OK");
                    // Passing null selects the default "success" text.
                    return SendResponseSuccess(context, null);
                }
            }
            else
            {
                logger.debug("Load firmware failed");
                return SendResponse(context, error);
            }
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/exchange$")]
        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/exchange$")]
        public IHttpContext PostDeviceExchange(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/exchange", context.Request.HttpMethod, handle);

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            var ok = device.Direct.Open();
            if (!ok)
                return SendResponseError(context, HttpCode.Device_Not_Ready);

            RestResponse error;
            // Exchange takes the body text and returns either the reply body, or null with a
            // prepared RestResponse in error whose status and body are sent unchanged.
            var response = device.Exchange(CompanionRestCommands.RequestToString(context.Request), out error);
            // The link is released before the result is checked, so it is handed back on both
            // outcomes.
            device.Direct.Release();

            if (response == null)
                return SendResponse(context, error);

            return SendResponse(context, response);
        }

        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/device/[-_0-9A-Za-z]+/bind")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/device/[-_0-9A-Za-z]+/bind$")]
        public IHttpContext PutDeviceBind(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/bind", context.Request.HttpMethod, handle);

            // The configured API version must be at least v1_11. Otherwise the request is refused
            // with 405 and a reason, before any device lookup.
            if (Globals.ServiceConfig.Settings.ApiVersion < Config.CompanionServiceSettings.EApiVersion.v1_11)
                return SendResponseError(context, HttpCode.Method_Not_Allowed, "API version is too old");

            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);
            // Plug-and-play devices and devices that are already bound are refused with 406, each
            // with its own message; only an unbound, non-PnP device reaches AddBinding.
            if (device.Pnp)
                return SendResponseError(context, HttpCode.Not_Acceptable, "Device is Plug'N'Play");
            if (device.Bound)
                return SendResponseError(context, HttpCode.Not_Acceptable, "Device is already bound");

            bool ok;
            string error;

            // AddBinding reports failure through its return value and error text, which becomes a
            // 499 reply carrying that text.
            ok = Globals.Devices.AddBinding(device, out error);
            return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
        }

        [RestRoute(HttpMethod = HttpMethod.DELETE, PathInfo = @"^/device/[-_0-9A-Za-z]+/bind")]
        public IHttpContext DeleteDeviceBind(IHttpContext context)
        {
            // Same segment layout as the bind routes above, so the handle is at Length - 2.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /device/{1}/bind", context.Request.HttpMethod, handle);

            if (Globals.ServiceConfig.Settings.ApiVersion < Config.CompanionServiceSettings.EApiVersion.v1_11)
                return SendResponseError(context, HttpCode.Method_Not_Allowed, "API version is too old");

            // A null device here is not an error; the handle may still name a stored binding.
            var device = Globals.Devices.Get(handle);
            bool ok;
            string error;

            if (device != null)
            {
                // For a device that is present, the PnP check applies again, and a device that is
                // not bound is refused with 406.
                if (device.Pnp)
                    return SendResponseError(context, HttpCode.Not_Acceptable, "Device is Plug'N'Play");
                if (!device.Bound)
                    return SendResponseError(context, HttpCode.Not_Acceptable, "Device is not bound");

                ok = Globals.Devices.RemoveBinding(device, out error);
                return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
            }
            else
            {
                // Without a live device, the handle must still name a stored binding; otherwise
                // the reply is 406 "This device is not bound". The removal then goes by handle
                // alone.
                if (!Globals.Devices.IsDeviceBound(handle))
                    return SendResponseError(context, HttpCode.Not_Acceptable, "This device is not bound");

                ok = Globals.Devices.RemoveBinding(handle, out error);
                return SendResponseSuccessOrError(context, ok, HttpCode.Device_Error, error);
            }
        }

        #endregion

        #region Lookup setup routes

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/lookup/begin")]
        public IHttpContext PostLookupBegin(IHttpContext context)
        {
            logger.trace("{0} /lookup/begin", context.Request.HttpMethod);

            // Lookup routes need API version v1_10 or later; older settings get 405.
            if (Globals.ServiceConfig.Settings.ApiVersion < Config.CompanionServiceSettings.EApiVersion.v1_10)
                return SendResponseError(context, HttpCode.Method_Not_Allowed, "API version is too old");

            // The lock makes the running-session check and the assignment of a new session one
            // step with respect to the other lookup and setup handlers, so two concurrent begin
            // calls cannot both start a session.
            lock (Globals.LookupSetupLock)
            {
                // A finished session that is no longer Running does not block a new one; it is
                // simply replaced.
                if ((Globals.LookupSetupInstance != null) && (Globals.LookupSetupInstance.Running))
                    return SendResponseError(context, HttpCode.Unprocessable_Entity, T._("Already Running"));

                string error;
                // Begin returns null on failure, and that null is stored too, so a failed begin
                // also clears any earlier finished session before the 422 reply.
                Globals.LookupSetupInstance = LookupCore.Begin(CompanionRestCommands.RequestToString(context.Request), out error);
                if (Globals.LookupSetupInstance == null)
                    return SendResponseError(context, HttpCode.Unprocessable_Entity, error);

                return SendResponseSuccess(context);
            }
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/lookup/end")]
        public IHttpContext PostLookupEnd(IHttpContext context)
        {
            logger.trace("{0} /lookup/end", context.Request.HttpMethod);

            if (Globals.ServiceConfig.Settings.ApiVersion < Config.CompanionServiceSettings.EApiVersion.v1_10)
                return SendResponseError(context, HttpCode.Method_Not_Allowed, "API version is too old");

            lock (Globals.LookupSetupLock)
            {
                // Only a LookupCore can be ended here. A setup session, or no session at all,
                // gives 422 "Not Active", and the session does not need to be Running.
                if ((Globals.LookupSetupInstance == null) || (!(Globals.LookupSetupInstance is LookupCore)))
                    return SendResponseError(context, HttpCode.Unprocessable_Entity, T._("Not Active"));

                string output;
                string error;
                // The body text is passed to End; a null output means failure, with the reason in
                // error.
                output = (Globals.LookupSetupInstance as LookupCore).End(CompanionRestCommands.RequestToString(context.Request), out error);
                if (output == null)
                    return SendResponseError(context, HttpCode.Unprocessable_Entity, error);
                else
                {
                    // The global slot is cleared only after a successful End. On failure the
                    // session stays in place and a later end call can reach it again.
                    Globals.LookupSetupInstance = null;
                    return SendResponse(context, output);
                }
            }
        }

        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/setup/[-_0-9A-Za-z]+/network")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/setup/[-_0-9A-Za-z]+/network")]
        public IHttpContext PutNetworkSetup(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /setup/{1}/network", context.Request.HttpMethod, handle);

            // The device is checked before the lock is taken, so an unknown handle returns 410
            // without waiting for the lock.
            var device = Globals.Devices.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Gone);

            lock (Globals.LookupSetupLock)
            {
                // Network setup shares the lookup slot and lock, so a running lookup blocks setup
                // and a running setup blocks lookup begin.
                if ((Globals.LookupSetupInstance != null) && (Globals.LookupSetupInstance.Running))
                {
                    // The refusal message names whichever kind of session is running, with a
                    // generic text for any other type.
                    if (Globals.LookupSetupInstance is LookupCore)
                        return SendResponseError(context, HttpCode.Unprocessable_Entity, T._("Lookup is Running"));
                    else if (Globals.LookupSetupInstance is SetupCore)
                        return SendResponseError(context, HttpCode.Unprocessable_Entity, T._("Setup is Running"));
                    else
                        return SendResponseError(context, HttpCode.Unprocessable_Entity, T._("Lookup or Setup is Running"));
                }

                string error;
                // As with lookup begin, a null result is stored in the slot and gives 422 with the
                // error text.
                Globals.LookupSetupInstance = SetupNetwork.Execute(device, CompanionRestCommands.RequestToString(context.Request), out error);
                if (Globals.LookupSetupInstance == null)
                    return SendResponseError(context, HttpCode.Unprocessable_Entity, error);

                return SendResponseSuccess(context);
            }
        }

        #endregion

        #region PC/SC related routes

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"/pcsc/status")]
        public IHttpContext GetPcscStatus(IHttpContext context)
        {
            logger.trace("{0} /pcsc/status", context.Request.HttpMethod);

            // A status object is built for each request and serialised with Json.NET directly.
            return SendResponse(context, JsonConvert.SerializeObject(new PcscStatus(), Formatting.Indented));
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"/pcsc/readers")]
        public IHttpContext GetPcscReaders(IHttpContext context)
        {
            logger.trace("{0} /pcsc/readers", context.Request.HttpMethod);

            return SendResponse(context, PcscCommon.ProcessReaders());
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"/pcsc/reader/[-_0-9A-Za-z]+$")]
        public IHttpContext GetPcscReader(IHttpContext context)
        {
            // The reader handle is the last segment, as in "/pcsc/reader/abc". Unknown readers
            // give 404, while unknown devices give 410.
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 1]);
            logger.trace("{0} /pcsc/reader/{1}", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            var command = CompanionRestCommands.RequestToString(context.Request);
            // The body text and the reader are passed to PcscCommon, and its result is sent
            // through the overload that matches its type.
            var response = PcscCommon.ProcessReader(reader, command);
            return SendResponse(context, response);
        }

        [RestRoute(HttpMethod = HttpMethod.PUT, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/wink$")]
        public IHttpContext PutPcscReaderWink(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/wink", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            // A reader is winked through its parent device. A reader with no parent id, or whose
            // parent is not in the device list, gives 404.
            if (string.IsNullOrEmpty(reader.ParentDeviceId))
            {
                logger.debug("The PC/SC reader does not have a parent device");
                return SendResponseError(context, HttpCode.Not_Found);
            }

            logger.debug("Wink the PC/SC reader...");
            var device = Globals.Devices.Get(reader.ParentDeviceId);
            if (device == null)
                return SendResponseError(context, HttpCode.Not_Found);

            // The outcome of Wink chooses the reply; failure gives 499 with no message.
            return SendResponseSuccessOrError(context, device.Direct.Control.Wink(), HttpCode.Device_Error);
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/connect$")]
        public IHttpContext PostReaderConnect(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/connect", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            logger.debug("Connect to card in PC/SC reader...");

            // Connect takes no body. The result object is serialised with Json.NET here rather
            // than through its ToString.
            JsonableObject response = PcscCommon.ProcessConnect(reader);

            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/disconnect$")]
        public IHttpContext PostReaderDisconnect(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/disconnect", context.Request.HttpMethod, handle);

            // The reader found under this handle is kept in a variable named device and passed to
            // ProcessDisconnect.
            var device = Globals.PcscReaders.Get(handle);
            if (device == null)
                return SendResponseError(context, HttpCode.Not_Found);

            logger.debug("Disconnect from card in PC/SC reader...");

            var command = CompanionRestCommands.RequestToString(context.Request);
            JsonableObject response = PcscCommon.ProcessDisconnect(device, command);

            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/reset$")]
        public IHttpContext PostReaderReset(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/reset", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            logger.debug("Resetting the card in PC/SC reader...");

            var command = CompanionRestCommands.RequestToString(context.Request);
            // Reset takes the body text as its command, and the result is serialised with Json.NET
            // like the other reader actions.
            JsonableObject response = PcscCommon.ProcessReset(reader, command);

            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/transmit$")]
        public IHttpContext PostReaderTransmit(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/transmit", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            logger.debug("Exchange with card in PC/SC reader...");

            var command = CompanionRestCommands.RequestToString(context.Request);
            // The command and the response are both logged at debug level, so card traffic appears
            // in debug logs.
            logger.debug("Command: {0}", command);
            JsonableObject response = PcscCommon.ProcessTransmit(reader, command);
            logger.debug("Response: {0}", response.ToString());

            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = @"^/pcsc/reader/[-_0-9A-Za-z]+/control$")]
        public IHttpContext PostDeviceControl(IHttpContext context)
        {
            var handle = StripSlashes(context.Request.Url.Segments[context.Request.Url.Segments.Length - 2]);
            logger.trace("{0} /pcsc/reader/{1}/control", context.Request.HttpMethod, handle);

            var reader = Globals.PcscReaders.Get(handle);
            if (reader == null)
                return SendResponseError(context, HttpCode.Not_Found);

            var command = CompanionRestCommands.RequestToString(context.Request);
            // The control command comes from the body, and the result is serialised with Json.NET.
            JsonableObject response = PcscCommon.ProcessControl(reader, command);

            return SendResponse(context, JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        #endregion

        #region Default route handlers

        /// <summary>
        /// Answers OPTIONS for any path, so it serves the CORS preflight for every route above.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.OPTIONS)]
        public IHttpContext DefaultOptions(IHttpContext context)
        {
            logger.trace("OPTIONS for {0}", context.Request.RawUrl);

            return SendResponseOptions(context);
        }

        /// <summary>
        /// These route attributes carry no PathInfo, so they match any path for the listed methods.
        /// The reply is 404 "Not Found" with the body {"Result": "error"}.
        /// </summary>
        [RestRoute]
        [RestRoute(HttpMethod = HttpMethod.GET)]
        [RestRoute(HttpMethod = HttpMethod.POST)]
        [RestRoute(HttpMethod = HttpMethod.PUT)]
        [RestRoute(HttpMethod = HttpMethod.DELETE)]
        public IHttpContext Default(IHttpContext context)
        {
            logger.trace("Unknown route: {0}", context.Request.RawUrl);

            return SendResponseError(context, HttpCode.Not_Found);
        }

        #endregion
    }
}
