/*
 * Builds an XMP document for an image from its embedded XMP, a neighbouring .xmp sidecar and EXIF
 * tags, and reads values back out of such documents. Read starts from the embedded packet, or from
 * an empty rdf:Description skeleton. It copies every sidecar property over that, then fills
 * camera, size, orientation and date fields only where no Description already holds them. So
 * sidecar values beat embedded ones, and both beat EXIF. Value and Number read single properties
 * from the result, and CompressDescriptiveMetadata packs a copy into a length-prefixed zlib blob.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Xmp;
using XmpCore;
using XmpCore.Options;

internal static class LightroomPhotoMetadata
{
	private static readonly XNamespace X = "adobe:ns:meta/";
	private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
	private static readonly XNamespace Tiff = "http://ns.adobe.com/tiff/1.0/";
	private static readonly XNamespace Exif = "http://ns.adobe.com/exif/1.0/";
	private static readonly XNamespace Aux = "http://ns.adobe.com/exif/1.0/aux/";
	private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
	private static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";

	/// <summary>
	/// Width and height are written only when positive. The orientation string is mapped to a
	/// number from 1 to 8. New values go onto the first rdf:Description found.
	/// </summary>
	public static XDocument Read(string path, int width, int height, string orientation)
	{
		IReadOnlyList<Directory> directories;

		try
		{
			directories = ImageMetadataReader.ReadMetadata(path);
		}
		catch (ImageProcessingException)
		{
			// A file the extractor cannot parse still yields a document, built from the sidecar
			// and the caller's values alone.
			directories = Array.Empty<Directory>();
		}

		var metadata = directories.OfType<XmpDirectory>().FirstOrDefault()?.XmpMeta;
		var document = metadata is null
			? new XDocument(new XElement(X + "xmpmeta",
				new XAttribute(XNamespace.Xmlns + "x", X),
				new XElement(Rdf + "RDF",
					new XAttribute(XNamespace.Xmlns + "rdf", Rdf),
					new XElement(Rdf + "Description", new XAttribute(Rdf + "about", "")))))
			: Parse(XmpMetaFactory.SerializeToString(metadata, new SerializeOptions { OmitPacketWrapper = true }));
		// Every property added later lands here, even when the embedded packet holds several
		// Description elements.
		var description = document.Descendants(Rdf + "Description").First();
		var sidecar = FindSidecar(path);

		if (sidecar is not null)
		{
			using var reader = Reader(sidecar);

			foreach (var value in XDocument.Load(reader).Descendants(Rdf + "RDF").Elements(Rdf + "Description"))
			{
				// rdf:about and xmlns declarations are skipped so that only real properties are
				// copied.
				foreach (var item in value.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name != Rdf + "about"))
				{
					// Any old copy is first removed from every Description, so the sidecar value
					// replaces it rather than sitting beside it.
					Remove(document, item.Name);
					description.SetAttributeValue(item.Name, item.Value);
				}

				foreach (var item in value.Elements())
				{
					Remove(document, item.Name);
					description.Add(new XElement(item));
				}
			}
		}

		var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
		var ifd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
		Set(Tiff + "Make", ifd0, 0x010f, ref document, ref description);
		Set(Tiff + "Model", ifd0, 0x0110, ref document, ref description);
		Set(Tiff + "Software", ifd0, 0x0131, ref document, ref description);
		// Unknown or empty strings fall back to 1, so Orientation is always set unless the XMP
		// already has one. For example, "BC" becomes 6.
		Set(Tiff + "Orientation", orientation switch
		{
			"BA" => 2,
			"CD" => 3,
			"DC" => 4,
			"AD" => 5,
			"BC" => 6,
			"CB" => 7,
			"DA" => 8,
			_ => 1
		}, ref document, ref description);
		if (width > 0)
		{
			Set(Tiff + "ImageWidth", width, ref document, ref description);
			Set(Exif + "PixelXDimension", width, ref document, ref description);
		}

		if (height > 0)
		{
			Set(Tiff + "ImageLength", height, ref document, ref description);
			Set(Exif + "PixelYDimension", height, ref document, ref description);
		}

		Set(Exif + "ExposureTime", ifd, 0x829a, ref document, ref description);
		Set(Exif + "FNumber", ifd, 0x829d, ref document, ref description);
		Set(Exif + "FocalLength", ifd, 0x920a, ref document, ref description);
		Set(Exif + "ExposureBiasValue", ifd, 0x9204, ref document, ref description);
		Set(Exif + "ExposureProgram", ifd, 0x8822, ref document, ref description);
		Set(Exif + "MeteringMode", ifd, 0x9207, ref document, ref description);
		Set(Aux + "Lens", ifd, 0xa434, ref document, ref description);
		Set(Aux + "SerialNumber", ifd, 0xa431, ref document, ref description);
		// The date has no time zone and goes into both DateTimeOriginal and CreateDate, each only
		// if it is still missing.
		if (ifd is not null && ifd.TryGetDateTime(0x9003, out var date))
		{
			Set(Exif + "DateTimeOriginal", date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), ref document, ref description);
			Set(Xmp + "CreateDate", date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), ref document, ref description);
		}

		var items = ifd?.GetString(0x8827);
		// Only an existing element form blocks this. The whole tag string becomes a single rdf:li
		// item.
		if (items is not null && !document.Descendants(Exif + "ISOSpeedRatings").Any())
			description.Add(new XElement(Exif + "ISOSpeedRatings", new XElement(Rdf + "Seq", new XElement(Rdf + "li", items))));
		return document;
	}

	/// <summary>
	/// Returns four big-endian bytes holding the uncompressed UTF-8 length, followed by the zlib
	/// data. For example, 1000 bytes of XML give the prefix 00 00 03 E8.
	/// </summary>
	public static byte[] CompressDescriptiveMetadata(XDocument document)
	{
		// The copy keeps the caller's document intact while crs attributes and elements are
		// stripped.
		document = new XDocument(document);
		document.Descendants().Attributes().Where(a => a.Name.Namespace == Crs).Remove();
		document.Descendants().Where(e => e.Name.Namespace == Crs).Remove();
		var bytes = Encoding.UTF8.GetBytes(document.ToString());
		using var output = new MemoryStream();
		Span<byte> length = stackalloc byte[4];
		BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
		output.Write(length);
		// leaveOpen keeps output usable, and disposing the zlib stream before ToArray flushes the
		// last compressed block.
		using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
			zlib.Write(bytes);
		return output.ToArray();
	}

	public static string? FindSidecar(string path)
	{
		// The extension is replaced, not appended, so "IMG.CR2" is tried as "IMG.xmp" and then as
		// "IMG.XMP".
		var value = Path.ChangeExtension(path, ".xmp");
		if (File.Exists(value))
			return value;
		value = Path.ChangeExtension(path, ".XMP");
		return File.Exists(value) ? value : null;
	}

	public static string? Value(XDocument document, string name)
	{
		// Only Model, Lens and SerialNumber map outside the exif namespace, so names like Make are
		// looked up as exif:Make.
		var field = name switch
		{
			"Model" => Tiff + name,
			"Lens" or "SerialNumber" => Aux + name,
			_ => Exif + name
		};

		// The attribute form is tried first. For element form, Value joins all nested text, so an
		// rdf:Seq with one li yields that item.
		return document.Descendants(Rdf + "Description").Attributes(field).FirstOrDefault()?.Value
			?? document.Descendants(field).FirstOrDefault()?.Value;
	}

	public static double? Number(XDocument document, string name)
	{
		// "1/250" gives 0.004 and "4" gives 4.0. "1/0", "1/2/3" or an unparsable part give null,
		// as does any infinite result.
		var values = Value(document, name)?.Split('/');
		if (values is null || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
			return null;
		var value = values.Length == 1 ? number :
			values.Length == 2 && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) && denominator != 0 ? number / denominator : double.NaN;
		return double.IsFinite(value) ? value : null;
	}

	/// <summary>
	/// Clears the name from every Description under rdf:RDF, in both attribute and child-element
	/// form.
	/// </summary>
	private static void Remove(XDocument document, XName name)
	{
		var descriptions = document.Descendants(Rdf + "RDF").Elements(Rdf + "Description");
		descriptions.Attributes(name).Remove();
		descriptions.Elements(name).Remove();
	}

	private static XmlReader Reader(string path) =>
		XmlReader.Create(path, Options());

	private static XDocument Parse(string xml)
	{
		// A leading byte-order mark is trimmed before the text is handed to the XML reader.
		using var reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')), Options());
		return XDocument.Load(reader);
	}

	/// <summary>
	/// DOCTYPE declarations make reading throw, no external resources are resolved, and input is
	/// capped at 16,777,216 characters.
	/// </summary>
	private static XmlReaderSettings Options() => new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16_777_216 };

	private static void Set(XName name, object? value, ref XDocument document, ref XElement description)
	{
		// Nothing is written if any Description already has the property in either form. That is
		// what gives XMP priority over the EXIF fallbacks.
		if (value is null || document.Descendants(Rdf + "Description").Any(d => d.Attribute(name) is not null || d.Element(name) is not null))
			return;
		description.SetAttributeValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Rational tags are written as "numerator/denominator" so that Number can divide them later. A
	/// missing directory or tag gives null and is skipped.
	/// </summary>
	private static void Set(XName name, Directory? directory, int tag, ref XDocument document, ref XElement description) =>
		Set(name, directory?.GetObject(tag) is Rational rational ? $"{rational.Numerator}/{rational.Denominator}" : directory?.GetString(tag), ref document, ref description);
}
