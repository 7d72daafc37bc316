/*
 * Checks how LightroomPhotoMetadata.Read merges the metadata of one JPEG. Values in a sidecar .xmp
 * with the same base name replace the embedded ones, and the embedded EXIF fills in whatever the
 * sidecar lacks. Value and Number then read single fields from the merged XML document.
 */
using System.Xml.Linq;
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.Tests;

public class LightroomPhotoMetadataTests
{
    [Fact]
    public void SidecarXmpWinsOverEmbeddedValuesAndExifFillsTheRest()
    {
        using var temp = new TempFolder();
        var photo = TestMedia.WriteJpeg(temp.Combine("IMG_0001.jpg"), new DateTime(2024, 5, 6, 7, 8, 9), model: "Embedded Camera", iso: 200);
        File.WriteAllText(temp.Combine("IMG_0001.xmp"), """
            <x:xmpmeta xmlns:x="adobe:ns:meta/">
             <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
              <rdf:Description rdf:about="" xmlns:tiff="http://ns.adobe.com/tiff/1.0/" xmlns:exif="http://ns.adobe.com/exif/1.0/"
                tiff:Model="Sidecar Camera" exif:FNumber="28/10">
               <exif:ISOSpeedRatings><rdf:Seq><rdf:li>1600</rdf:li></rdf:Seq></exif:ISOSpeedRatings>
              </rdf:Description>
             </rdf:RDF>
            </x:xmpmeta>
            """);

        var document = LightroomPhotoMetadata.Read(photo, 64, 48, "AB");

        Assert.Equal("Sidecar Camera", LightroomPhotoMetadata.Value(document, "Model"));
        // ISO comes from the sidecar's rdf:Seq list, and Number turns the FNumber fraction 28/10
        // into 2.8.
        Assert.Equal(1600, LightroomPhotoMetadata.Number(document, "ISOSpeedRatings"));
        Assert.Equal(2.8, LightroomPhotoMetadata.Number(document, "FNumber")!.Value, 6);
        // The sidecar has no capture time, so it comes from the JPEG, written without a time zone.
        Assert.Equal("2024-05-06T07:08:09", LightroomPhotoMetadata.Value(document, "DateTimeOriginal"));
        // Each merged field appears once, so the sidecar value replaced the embedded one rather
        // than sitting beside it.
        Assert.Single(document.Descendants().Attributes().Where(attribute => attribute.Name.LocalName == "Model"));
        Assert.Single(document.Descendants().Where(element => element.Name.LocalName == "ISOSpeedRatings"));
    }
}
