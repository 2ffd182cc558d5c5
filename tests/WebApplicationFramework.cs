using System;
using System.Web;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("TordaDor.Tests.WebApplicationFramework", "TordaDor.Tests")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaDor.Tests
{
    /// <summary>
    /// Runs the tests as in the web application: its root is the test output folder, which holds
    /// src/Web.config. Once System.Web is in use (HttpUtility is enough), Mono reads the settings
    /// through its web configuration, which reads Web.config from the root of a hosted domain.
    /// </summary>
    public class WebApplicationFramework : XunitTestFramework
    {
        public WebApplicationFramework(IMessageSink messageSink) : base(messageSink)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            HttpUtility.HtmlEncode(string.Empty);
        }
    }
}
