using System;
using System.IO;
using System.Linq;
using Raldator;
using Raldator.ClientLibUtils;
using Xunit;

namespace DropClientService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InstallWritesOneEnabledConfigAndUninstallRemovesTheSettings()
        {
            using (var env = new DropTestEnvironment())
            {
                FenveviaDropConfig[] configs = FenveviaDropConfig.LoadAllConfigs(env.Settings);
                Assert.Single(configs);
                Assert.True(configs[0].Enabled);
                Assert.Equal("secret", configs[0].Password);
                Assert.Equal(env.Folder("inbox"), configs[0].InboxFolder);
                Assert.True(Directory.Exists(env.Folder("posted")));

                DropTestEnvironment.Run(false);
                Assert.False(File.Exists(env.Settings.Filename));
            }
        }
    }
}
