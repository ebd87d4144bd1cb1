using IxnoLin.App;

namespace IxnoLin.Tests;

public class LocTests
{
    [Fact]
    public void UnknownKeyComesBackAsIs() => Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));

    [Fact]
    public void OnlyEnGivesEnglishAndTheChangeIsAnnounced()
    {
        var fired = 0;
        Action count = () => fired++;
        Loc.I.LanguageChanged += count;
        try
        {
            Loc.I.Lang = "en";
            Assert.Equal("Close", Loc.T("Close"));
            Loc.I.Lang = "EN";
            Assert.Equal("ru", Loc.I.Lang);
            Assert.Equal("Закрыть", Loc.T("Close"));
            Assert.Equal(2, fired);
        }
        finally
        {
            Loc.I.LanguageChanged -= count;
            Loc.I.Lang = "ru";
        }
    }
}
