using System;
using System.Linq;
using NationalInstruments.Config.MAX;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of the library, through ExternalHostApp.Current as a page reaches them.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void J01_PageAddressGivesTargetUrisMacAddressPortAndProxy()
        {
            ExternalHostApp app = Page.App;
            Uri target = Page.Server.Uri;

            Assert.Equal(target, app.TargetHostUri);
            Assert.Equal(target, app.LastWorkingTargetHostUri);
            Assert.Equal(new[] { "backup1", "backup2" }, app.AlternateTargetHostUris.Select(uri => uri.Host));
            Assert.All(app.AlternateTargetHostUris, uri => Assert.Equal(target.Port, uri.Port));
            Assert.Equal(Page.MacAddress, app.TargetMacAddress);
            Assert.Equal(Page.MacAddress, app.SysApiFramework.TargetMacAddress);
            Assert.Equal(target.Port, app.SysApiFramework.ServerPort);
            Assert.True(app.SysApiFramework.UseProxy);
            Assert.IsType<ProxyRequestFactory>(app.SysApiFramework.RequestFactory);
        }
    }
}
