using Security.Tests.Session;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Xunit;

namespace Security.Tests.Ui;

public class ConfigureParserTests
{
    [Fact]
    public void SendConfigStoresLinkAndCredentialsAndRemoveConfigForgetsThem()
    {
        using var env = new TempSetup(approved: true);
        var configurator = new FileConfiguratorManager(env.Dir.FullName, env.Settings, env.Storage);
        var parser = new ConfigureParser(configurator, env.Setup);

        var refused = Assert.Single(parser.ParseConfigureParams(new ConfigurationContract { ProfileLink = "https://" }));
        Assert.Equal((false, true), (refused.Success, refused.Response.Contains(I18NHelper.Localize("DisplayMessages.InvalidControllerUrl"))));
        Assert.Null(parser.GetConfig(false).ProfileLink);

        var results = parser.ParseConfigureParams(new ConfigurationContract
            { ProfileLink = "https://vpn.example.com", Username = "alice", Password = "pw" });
        Assert.All(results, result => Assert.True(result.Success, result.Response));
        var config = parser.GetConfig(false);
        Assert.Equal(("https://vpn.example.com/", "alice"), (config.ProfileLink, config.Username));
        Assert.Equal(new Uri("https://vpn.example.com"), env.Settings.ControllerUrl);
        env.Settings.ProfilesControlledByAdminCollectives = ["ab12"];

        Assert.True(parser.RemoveConfig().Success);

        config = parser.GetConfig(false);
        Assert.Equal((null, null), (config.ProfileLink, config.Username));
        Assert.Null(env.Settings.ControllerUrl);
        Assert.Empty(env.Settings.ProfilesControlledByAdminCollectives);
    }
}
