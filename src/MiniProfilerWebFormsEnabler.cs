/*
 * Adds MiniProfiler to a Web Forms site at application start by registering an HTTP module and a
 * `MiniProfiler/{enabled}` route. The route handler parses the URL segment into
 * `HttpContext.Items` and builds a handler. The handler, if `Authorize` allows it, stores the flag
 * in session under a shared key. On later requests for Web Forms pages, the module reads that
 * session flag and its own static switches to start profiling and, when the session flag is set,
 * to inject the profiler script at `PreRender`. Profiling is stopped at the end of each request.
 */
using System;
using System.Web;
using StackExchange.Profiling;
using Microsoft.Web.Infrastructure.DynamicModuleHelper;
using System.Web.UI;
using System.Web.Routing;
using System.Web.SessionState;

[assembly: PreApplicationStartMethod(typeof(MiniProfilerWebFormsEnabler.BootStrapper), "Initialize")]

namespace MiniProfilerWebFormsEnabler
{
    public class BootStrapper
    {
        /// <summary>
        /// Runs before application start because of the assembly-level `PreApplicationStartMethod`
        /// attribute, so the module and route exist before any request arrives.
        /// </summary>
        public static void Initialize()
        {
            DynamicModuleUtility.RegisterModule(typeof(MiniProfilerHttpModule));

            // The constraint is a regex, so only `MiniProfiler/true` or `MiniProfiler/false`
            // match. Other segments fall through to the site's other routes.
            RouteTable.Routes.Add("MiniProfilerWebFormsEnablerRoute", new Route("MiniProfiler/{enabled}", null, new RouteValueDictionary { { MiniProfilerRouteHandler.ENABLED_KEY, "true|false" } }, new MiniProfilerRouteHandler()));
        }
    }

    public class MiniProfilerHttpModule : IHttpModule
    {
        /// <summary>
        /// Static switches shared by all requests. With `AlwaysProfile` true, every page is
        /// profiled whatever the session says.
        /// </summary>
        public static Boolean AlwaysProfile = true;
        public static Boolean AlwaysProfileLocalRequests = true;

        public void Init(HttpApplication context)
        {
            context.EndRequest += OnEndRequest;
            context.PreRequestHandlerExecute += OnPreRequestHandlerExecute;
        }

        public void Dispose() { }

        public void OnEndRequest(Object sender, EventArgs e)
        {
            // Ends the profiler started in `OnPreRequestHandlerExecute`, or by the handler, for
            // this request.
            MiniProfiler.Stop();
        }

        public void OnPreRequestHandlerExecute(Object sender, EventArgs e)
        {
            HttpApplication httpApplication = sender as HttpApplication;
            if (httpApplication != null)
            {
                Page page = httpApplication.Context.Handler as Page;
                if (page != null)
                {
                    // The session is null for handlers without session state. A missing key counts
                    // as false.
                    Boolean enabled = (httpApplication.Context.Session == null) ? false : (Boolean)(httpApplication.Context.Session[MiniProfilerHttpHandler.MINI_PROFILER_ENABLED_SESSION_KEY] ?? false);

                    // Enabled via Config or Session
                    if ((AlwaysProfile || enabled || 
                        (httpApplication.Request.IsLocal && AlwaysProfileLocalRequests))
                        )
                    {
                        // Start Profiling
                        if (MiniProfiler.Current == null) 
                        {
                            // Guard keeps an existing profiler for this request rather than
                            // starting a second one.
                            MiniProfiler.Start(ProfileLevel.Verbose);
                        }

                        // Only Render Mini Profiler if enabled for Session
                        if (enabled)
                        {
                            // The config switches alone profile silently. The UI script is only
                            // added for sessions that opted in.
                            page.PreRender += OnPreRender;
                        }
                    }
                }
            }
        }

        public void OnPreRender(Object sender, EventArgs e)
        {
            if (HttpContext.Current.Session != null)
            {
                Boolean enabled = (Boolean)(HttpContext.Current.Session[MiniProfilerHttpHandler.MINI_PROFILER_ENABLED_SESSION_KEY] ?? false);
                if (enabled)
                {
                    Page page = sender as Page;
                    // The fixed script key means the include is registered at most once per page
                    // type.
                    page.ClientScript.RegisterStartupScript(page.GetType(), "MiniProfilerStartupScript", MiniProfiler.RenderIncludes(RenderPosition.Right).ToHtmlString());
                }
            }
        }
    }

    public class MiniProfilerHttpHandler : IHttpHandler, IRequiresSessionState
    {
        public const String MINI_PROFILER_ENABLED_SESSION_KEY = "MiniProfilerEnabled";

        // Who may switch MiniProfiler on or off for their session: local requests, unless the site sets its own rule
        public static Func<HttpContext, Boolean> Authorize = context => context.Request.IsLocal;

        private RequestContext requestContext;

        public MiniProfilerHttpHandler() {}

        public MiniProfilerHttpHandler(RequestContext requestContext)
        {
            this.requestContext = requestContext;
        }

        public Boolean IsReusable
        {
            // Each instance holds its own `RequestContext`, so instances are not shared across
            // requests.
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Set by `MiniProfilerRouteHandler.GetHttpHandler` before this handler is created.
            Boolean enabled = (Boolean)context.Items[MiniProfilerRouteHandler.ENABLED_KEY];

            if (!Authorize(context))
            {
                // Returns before touching the session, so an unauthorized caller cannot change the
                // flag.
                context.Response.StatusCode = 403;
                return;
            }

            if (context.Session != null)
            {
                context.Session[MINI_PROFILER_ENABLED_SESSION_KEY] = enabled;

                // The `href` is relative, for example `False` from `MiniProfiler/true`, which
                // resolves to `MiniProfiler/False`. The route's regex constraint ignores case, so
                // it still matches.
                context.Response.Write("<html><body>" +
                    "MiniProfiler Enabled For Your Session Set To: " + enabled + "." +
                    "<BR /><BR />" +
                    "Change to <A href=\"" + !enabled + "\">Enabled = \"" + !enabled + "</a>");

                // Session Setting overrides Global Setting
                if (enabled && MiniProfiler.Current == null)
                {
                    MiniProfiler.Start();
                }

                context.Response.Write(MiniProfiler.RenderIncludes(RenderPosition.Right).ToHtmlString() + "\"</body></html>");
            }

            // Runs whether or not a session was available.
            MiniProfiler.Stop();
        }
    }

    public class MiniProfilerRouteHandler : IRouteHandler
    {
        public const String ENABLED_KEY = "enabled";

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // The route constraint ensures the segment is `true` or `false`, so
            // `Convert.ToBoolean` parses it.
            requestContext.HttpContext.Items.Add(ENABLED_KEY, Convert.ToBoolean(requestContext.RouteData.Values[ENABLED_KEY]));
            return new MiniProfilerHttpHandler(requestContext);
        }
    }
}
