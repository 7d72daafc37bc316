/*
 * Checks that LightroomPreset.Load reads the same develop settings from an XMP preset and from a
 * Lua-style .lrtemplate. Each form is written to a file with its usual extension before loading.
 * Both must yield the same name and the same canonical DevelopText. Load returns
 * LightroomPreset.None for an empty path and throws for a missing or malformed file.
 */
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.Tests;

public class LightroomPresetTests
{
    /// <summary>
    /// Attributes arrive as strings: +0.50, True and 1 must become 0.5, true and 1. The rdf:Seq
    /// tone curve becomes a flat list, and PresetType stays out of the settings while the Name
    /// supplies the preset's name.
    /// </summary>
    private const string Xmp = """
        <x:xmpmeta xmlns:x="adobe:ns:meta/">
         <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
          <rdf:Description rdf:about="" xmlns:crs="http://ns.adobe.com/camera-raw-settings/1.0/"
            crs:PresetType="Normal" crs:Version="15.0" crs:ProcessVersion="11.0" crs:Exposure2012="+0.50"
            crs:WhiteBalance="Custom" crs:ConvertToGrayscale="True" crs:LensProfileEnable="1">
           <crs:Name><rdf:Alt><rdf:li xml:lang="x-default">Warm "Film"</rdf:li></rdf:Alt></crs:Name>
           <crs:ToneCurvePV2012><rdf:Seq><rdf:li>0, 0</rdf:li><rdf:li>255, 255</rdf:li></rdf:Seq></crs:ToneCurvePV2012>
          </rdf:Description>
         </rdf:RDF>
        </x:xmpmeta>
        """;

    /// <summary>
    /// Tabs, trailing commas, the -- comment and escaped quotes are all part of what the parser
    /// must handle; only the value.settings table feeds DevelopText.
    /// </summary>
    private const string LrTemplate = """
        s = {
        	id = "4A5B",
        	internalName = "Warm \"Film\"",
        	title = "Warm \"Film\"",
        	type = "Develop",
        	value = {
        		settings = {
        			ConvertToGrayscale = true,
        			Exposure2012 = 0.5,
        			LensProfileEnable = 1,
        			ProcessVersion = "11.0",
        			ToneCurvePV2012 = {
        				0,
        				0,
        				255,
        				255,
        			},
        			Version = "15.0", -- the Camera Raw version
        			WhiteBalance = "Custom",
        		},
        		uuid = "4A5B",
        	},
        	version = 0,
        }
        """;

    [Theory]
    [InlineData("warm.xmp", Xmp)]
    [InlineData("warm.lrtemplate", LrTemplate)]
    public void BothPresetFormsGiveTheSameDevelopSettings(string fileName, string content)
    {
        using var temp = new TempFolder();

        var preset = LightroomPreset.Load(TestMedia.WriteFile(temp.Combine(fileName), content));

        // The escaped quotes in the template and the plain quotes in the XML give the same name.
        Assert.Equal("Warm \"Film\"", preset.Name);
        // Keys come out sorted, one per tab-indented line with a trailing comma, and the tone
        // curve sits on a single line, so both sources give identical text.
        Assert.Equal(
            "s = {\n\tConvertToGrayscale = true,\n\tExposure2012 = 0.5,\n\tLensProfileEnable = 1,\n\tProcessVersion = \"11.0\",\n" +
            "\tToneCurvePV2012 = { 0, 0, 255, 255 },\n\tVersion = \"15.0\",\n\tWhiteBalance = \"Custom\",\n}\n",
            preset.DevelopText);
    }

    [Fact]
    public void AnEmptyPathIsNoPresetAndAMissingOrBrokenFileThrows()
    {
        using var temp = new TempFolder();

        // An empty path returns the shared None instance itself, not an equal copy.
        Assert.Same(LightroomPreset.None, LightroomPreset.Load(""));
        Assert.Throws<FileNotFoundException>(() => LightroomPreset.Load(temp.Combine("missing.xmp")));
        // A template cut off inside a table throws InvalidDataException, distinct from the
        // FileNotFoundException for a missing file.
        Assert.Throws<InvalidDataException>(() => LightroomPreset.Load(TestMedia.WriteFile(temp.Combine("broken.lrtemplate"), "s = { value = { settings = { Exposure2012 = ")));
    }
}
