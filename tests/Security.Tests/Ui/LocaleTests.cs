using System.Reflection;
using Shared.Client.Resources;
using Xunit;

namespace Security.Tests.Ui;

public class LocaleTests
{
    // Every text the code localizes (the message classes and the two keys used directly) has English text in
    // locale-en.json; a missing key would show an empty message.
    [Fact]
    public void EveryLocalizedMessageHasText()
    {
        var texts = new[] { typeof(DisplayMessages), typeof(NotificationMessages) }
            .SelectMany(type => type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Select(property => (property.Name, Text: (string)property.GetValue(null)!))
            .Concat(new[] { "Warning.SignOutAfterIdle", "Exception.ConnectionFail" }
                .Select(key => (Name: key, Text: I18NHelper.Localize(key))))
            .ToList();

        Assert.True(texts.Count > 70);
        Assert.Empty(texts.Where(text => string.IsNullOrWhiteSpace(text.Text)).Select(text => text.Name));
    }
}
