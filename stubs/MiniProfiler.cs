// Stand-in for the MiniProfiler library (StackExchange.Profiling), which NuGet here does not serve:
// only the members that MiniProfilerWebFormsEnabler calls. A profiler lives in its request's HttpContext.Items.
using System;
using System.Diagnostics;
using System.Web;

namespace StackExchange.Profiling
{
    public enum ProfileLevel
    {
        Info,
        Verbose
    }

    public enum RenderPosition
    {
        Left,
        Right
    }

    public class MiniProfiler
    {
        private const String CURRENT_KEY = "StackExchange.Profiling.MiniProfiler";

        private readonly Guid id = Guid.NewGuid();
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public static MiniProfiler Current
        {
            get { return HttpContext.Current.Items[CURRENT_KEY] as MiniProfiler; }
        }

        public static void Start()
        {
            Start(ProfileLevel.Info);
        }

        /// <summary>
        /// The level is ignored in this stub, unlike MiniProfiler, which keeps it to decide which
        /// profiling steps get recorded.
        /// </summary>
        public static void Start(ProfileLevel level)
        {
            HttpContext.Current.Items[CURRENT_KEY] = new MiniProfiler();
        }

        public static void Stop()
        {
            MiniProfiler profiler = Current;
            if (profiler != null)
            {
                profiler.clock.Stop();
            }
        }

        public static IHtmlString RenderIncludes(RenderPosition position)
        {
            MiniProfiler profiler = Current;
            if (profiler == null)
            {
                return new HtmlString(String.Empty);
            }
            return new HtmlString("<script data-mini-profiler-id=\"" + profiler.id + "\" data-position=\"" + position.ToString().ToLowerInvariant() + "\"></script>");
        }
    }
}
