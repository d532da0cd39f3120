/*
 * Checks how SetupLanguage reads a /lang switch and translates progress texts. The first /lang
 * switch decides, its name and value match in any case, and an unknown value gives null. Progress
 * returns texts it has no translation for unchanged. Each test sets the shared static Thai flag
 * first.
 */
using Xunit;

public class LanguageTests
{
    [Fact]
    public void FirstLangSwitchWinsInAnyCase()
    {
        Assert.Equal("th", SetupLanguage.Requested(new[] { "/silent", "/LANG=TH", "/lang=en" }));
        Assert.Equal("en", SetupLanguage.Requested(new[] { "/Lang=En", "/lang=th" }));
        Assert.Null(SetupLanguage.Requested(new[] { "/lang=fr" }));
        SetupLanguage.Thai = false;
        Assert.True(SetupLanguage.Choose(new[] { "/lang=Th" }));
        Assert.True(SetupLanguage.Thai);
    }

    [Fact]
    public void ProgressTranslatesKnownTextsAndPassesOthersThrough()
    {
        SetupLanguage.Thai = true;
        Assert.Equal("กำลังติดตั้ง CastScreen...", SetupLanguage.Progress("Installing CastScreen..."));
        Assert.Equal("Copying 3 files", SetupLanguage.Progress("Copying 3 files"));
        SetupLanguage.Thai = false;
        Assert.Equal("Installing CastScreen...", SetupLanguage.Progress("Installing CastScreen..."));
    }
}
