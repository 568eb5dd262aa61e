using LayoutFix.Core;

namespace LayoutFix.Tests;

public class DetectorTests
{
    private readonly Detector detector = new();

    private Detection? Best(string word, string language, Sensitivity sensitivity = Sensitivity.Balanced) =>
        detector.Analyze(word, detector.Registry.LayoutsFor(language).First(), sensitivity, ["00000409", "0000040D"])
            .First().Detection;

    // The Practice Area's sample "akuo nv ,usv hello", the What's New examples, and the other
    // layouts back to English (shifted keys, Arabic's lam-alef key).
    [Theory]
    [InlineData("en", "akuo", "שלום", Confidence.High)]
    [InlineData("en", "nv", "מה", Confidence.High)]
    [InlineData("en", ",usv", "תודה", Confidence.High)]
    [InlineData("en", "hello", null, Confidence.Low)]
    [InlineData("en", "fi", "כן", Confidence.Moderate)]
    [InlineData("en", "ak", "של", Confidence.High)]
    [InlineData("en", "udo", "וגם", Confidence.High)]
    [InlineData("en", "tbh", "אני", Confidence.High)]
    [InlineData("en", "so", null, Confidence.Low)]
    [InlineData("he", "יקךךם", "hello", Confidence.High)]
    [InlineData("ru", "Руддщ", "Hello", Confidence.High)]
    [InlineData("ar", "لاشي", "bad", Confidence.High)]
    public void RatesTheConversion(string language, string word, string? converted, Confidence confidence)
    {
        var d = Best(word, language)!;
        Assert.Equal(confidence, d.Confidence);
        if (converted is not null) Assert.Equal(converted, d.Converted);
        Assert.NotEmpty(d.Reasons);
    }

    [Fact]
    public void KeptWordIsNeverFlagged()
    {
        detector.SetKeptWords(["akuo"]);
        Assert.Equal(Confidence.Low, Best("akuo", "en")!.Confidence);
    }

    [Fact]
    public void SensitivityAndMainLanguageMoveTheBar()
    {
        Assert.Equal(Confidence.Moderate, Best("udo", "en", Sensitivity.Conservative)!.Confidence);
        Assert.Equal(Confidence.High, Best("fi", "en", Sensitivity.Aggressive)!.Confidence);
        detector.MainLanguage = "he";
        Assert.Equal(Confidence.Moderate, Best("יקךךם", "he")!.Confidence);
    }

    [Fact]
    public void ConvertsKeyByKey()
    {
        var en = detector.Registry.ById("00000409")!;
        var b = detector.Analyze("b", en, Sensitivity.Balanced, []);
        Assert.Equal("لا", b.Single(a => a.Target.Language == "ar").Detection!.Converted);
        // Digits type the same in every layout, so nothing converts.
        Assert.All(detector.Analyze("2024", en, Sensitivity.Balanced, []), a => Assert.Null(a.Detection));
    }
}
