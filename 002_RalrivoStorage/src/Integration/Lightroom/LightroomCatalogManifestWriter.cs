using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
namespace Ralrivo.Storage.Integration.Lightroom;
public static class LightroomCatalogManifestWriter
{
    /// <summary>
    /// Reference point for every stored timestamp: values are seconds elapsed since 2001-01-01 UTC.
    /// </summary>
    private static readonly DateTime Epoch=new(2001,1,1,0,0,0,DateTimeKind.Utc);
    /// <summary>
    /// Runs the embedded schema script once, in memory, to capture the exact schema that
    /// ValidateCatalog compares against and whose table list NextEntityId scans.
    /// </summary>
    private static readonly Lazy<Dictionary<string,string>> SupportedSchema=new(() =>
    {
        using var connection=new SqliteConnection("Data Source=:memory:");connection.Open();
        using var stream=typeof(LightroomCatalogManifestWriter).Assembly.GetManifestResourceStream("Ralrivo.Storage.Integration.Lightroom.CatalogSchema.sql");using var reader=new StreamReader(stream!);
        using var command=connection.CreateCommand();command.CommandText=reader.ReadToEnd();command.ExecuteNonQuery();return Schema(connection);
    });
    /// <summary>
    /// Every command it issues is bound to the one transaction, so nothing it writes is visible
    /// until the caller commits.
    /// </summary>
    private sealed class CatalogWriter(SqliteConnection connection,SqliteTransaction transaction)
    {
        /// <summary>
        /// NextId is the id the next Insert will take. Append moves it above existing ids before
        /// inserting anything. A null parameter value is sent as DBNull so SQLite stores NULL.
        /// </summary>
        public long NextId{get;set;}=1;public void Execute(string sql,params(string,object?)[] values)
        {using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=sql;foreach(var (name,value) in values)command.Parameters.AddWithValue(name,value??DBNull.Value);command.ExecuteNonQuery();}
        /// <summary>
        /// Table and column names are placed in the SQL text as given, and each caller here passes
        /// literals. Example: with NextId 5, Insert("T",("a",x),("b",y)) runs INSERT INTO
        /// T(id_local, a, b) VALUES ($id, $v0, $v1), returns 5 and leaves NextId at 6.
        /// </summary>
        public long Insert(string table,params(string,object?)[] values)
        {long id=NextId++;Execute($"INSERT INTO {table}(id_local, {string.Join(", ",values.Select(v=>v.Item1))}) "+$"VALUES ($id, {string.Join(", ",values.Select((_,index)=>"$v"+index))})",new[]{("$id",(object?)id)}.Concat(values.Select((v,index)=>("$v"+index,v.Item2))).ToArray());return id;}
        /// <summary>
        /// Each variable row takes an id_local from the counter and gets a fresh GUID as its
        /// id_global. The type column stays NULL unless one is given.
        /// </summary>
        public void Variable(string name,object value,string? type=null)
        =>Insert("Adobe_variablesTable",("id_global",(object?)NewId()),("name",name),("type",type),("value",value));
        /// <summary>
        /// Per-writer cache keyed by (table, value), so each distinct string is looked up or
        /// inserted at most once per table in a run.
        /// </summary>
        private readonly Dictionary<(string,string),long> _interned=new();
        public long? Intern(string table,string value)
        {
            // Blank strings yield no reference, so the EXIF column is stored as NULL rather than
            // pointing at an empty row.
            if(string.IsNullOrWhiteSpace(value))return null;
            if(!_interned.TryGetValue((table,value),out long id))
            {
                using var command=connection.CreateCommand();command.Transaction=transaction;
                command.CommandText="SELECT id_local FROM "+table+" WHERE value=$value LIMIT 1";
                command.Parameters.AddWithValue("$value",value);
                // Reuses the first existing row with this exact value; otherwise it inserts one
                // with a lower-cased searchIndex and takes its new id.
                id=command.ExecuteScalar() is long existing?existing:Insert(table,("value",(object)value),("searchIndex",(object)value.ToLowerInvariant()));
                _interned[(table,value)]=id;
            }
            return id;
        }
    }
    public static void Create(LightroomCatalogManifest manifest,string outputPath,CancellationToken cancellationToken=default,string? catalogIdentity=null)
    {
        // Limits the catalog to 1 to 100,000 photos, the same ceiling Append enforces.
        ArgumentNullException.ThrowIfNull(manifest);if(manifest.Photos.Count is <1 or >100000)throw new InvalidDataException("A catalog must contain 1 to 100,000 photos.");
        // These checks sit before the try block, so a pre-existing file is never touched by the
        // cleanup delete below.
        if(File.Exists(outputPath))throw new IOException("The catalog output already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        try
        {
        // Pooling is off, so disposing the connection when the try block unwinds releases the file
        // before the catch deletes it.
        var builder=new SqliteConnectionStringBuilder{DataSource=outputPath,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false};
        using var db=new SqliteConnection(builder.ToString());db.Open();
        using var transaction=db.BeginTransaction();
        var writer=new CatalogWriter(db,transaction);
        using var stream=typeof(LightroomCatalogManifestWriter).Assembly.GetManifestResourceStream("Ralrivo.Storage.Integration.Lightroom.CatalogSchema.sql") ?? throw new InvalidOperationException("The Lightroom catalog template is missing.");
        using var reader=new StreamReader(stream);
        // The whole schema script runs as one command inside the transaction.
        writer.Execute(reader.ReadToEnd());
        // The DB version value must match the one ValidateCatalog requires, or Append rejects this
        // catalog later. The store provider ID is what ReadIdentity returns; a caller-supplied
        // identity wins over a fresh GUID.
        writer.Variable("Adobe_DBVersion","1500000");writer.Variable("Adobe_CrsVersion","18.0.0");writer.Variable("Adobe_storeProviderID",catalogIdentity??NewId());
        writer.Variable("Adobe_lastScannedCatalogPath",manifest.CatalogPath);writer.Variable("AgSearchDbSessionToken",NewId());writer.Variable("AgMetadatahDbSessionToken",NewId());writer.Variable("AgMetadata_autoWriteXmp",0,"boolean");
        writer.Variable("isOKToInitializeSync",0,"boolean");writer.Variable("MetadataIOServiceBusy",0,"boolean");writer.Variable("AgImportDialog_suppressImportDialog",1,"boolean");
        writer.Execute("INSERT INTO MigrationSchemaVersion(version) VALUES ('1'); INSERT INTO LrMobileSyncChangeCounter(id, changeCounter) VALUES (1, 0);");
        // The ten variables above used ids 1 to 10, so the root keyword gets 11, and the next line
        // sets its genealogy to '/' || 2 || 11 = "/211".
        long rootTag=writer.Insert("AgLibraryKeyword",("id_global",NewId()),("dateCreated",Now()));
        writer.Execute("UPDATE AgLibraryKeyword SET genealogy = '/' || length($id) || $id WHERE id_local = $id",("$id",rootTag));
        writer.Variable("AgLibraryKeyword_rootTagID",rootTag);
        // The root path is stored with forward slashes and exactly one trailing slash, and its
        // last segment becomes the name. Example: "C:\Shoots\Studio\" gives "C:/Shoots/Studio/"
        // and name "Studio".
        long root=writer.Insert("AgLibraryRootFolder",("id_global",NewId()),("absolutePath",manifest.PhotoFolder.Replace('\\','/').TrimEnd('/')+"/"),("name",manifest.PhotoFolder.Replace('\\','/').TrimEnd('/').Split('/').Last()),("relativePathFromCatalog","../"));
        // The key comparer follows the manifest's case rule, so "A" and "a" share one folder row
        // when paths are case-insensitive.
        var folders=new Dictionary<string,long>(manifest.PathsCaseSensitive?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase);
        long import=writer.Insert("AgLibraryImport",("importDate",DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)),("imageCount",manifest.Photos.Count));
        writer.Variable("lastImportID",import);
        foreach(var photo in manifest.Photos)
        {
            // Photos are validated one at a time. An invalid one aborts the uncommitted
            // transaction, and the catch deletes the file.
            cancellationToken.ThrowIfCancellationRequested();ValidatePhoto(photo);
            if(!folders.TryGetValue(photo.RelativeDirectory,out long folderId))
            {
                // Root-level photos get an empty pathFromRoot and others a trailing slash, the
                // shape ReadPaths reassembles.
                folderId=writer.Insert("AgLibraryFolder",("id_global",NewId()),("rootFolder",root),("pathFromRoot",photo.RelativeDirectory.Length==0?"":photo.RelativeDirectory+"/"));
                folders.Add(photo.RelativeDirectory,folderId);
            }
            AddPhoto(writer,photo,folderId,import,manifest.PresetName);
        }
        // The value is computed before the variable row takes its own id, so the stored counter is
        // 100 above every id_local written.
        writer.Variable("Adobe_entityIDCounter",writer.NextId+100);
        // The commit comes before the integrity check. A failed check still throws into the catch,
        // which removes the committed file.
        transaction.Commit();
        using var check=db.CreateCommand();check.CommandText="PRAGMA integrity_check";
        if(!Equals(check.ExecuteScalar(),"ok"))throw new InvalidDataException("The generated catalog failed its integrity check.");
        }
        catch{try{File.Delete(outputPath);}catch(IOException){}throw;}
    }
    private static void ValidatePhoto(LightroomCatalogPhoto photo)
    {
        // A file name must be one non-blank segment: no slash or backslash, and not "." or "..".
        if(string.IsNullOrWhiteSpace(photo.FileName)||photo.FileName.IndexOfAny(['/','\\'])>=0||photo.FileName is "."or"..")throw new InvalidDataException("The catalog manifest contains an invalid photo.");
        // The directory may be empty but may not start with "/" or contain a ".." segment. XMP is
        // capped at 16,777,216 characters, develop text at 4,194,304, and the length must not be
        // negative.
        if(photo.Length<0||photo.RelativeDirectory.Split('/').Any(part=>part=="..")||photo.RelativeDirectory.StartsWith("/",StringComparison.Ordinal)||photo.DescriptiveXmp.Length>16777216||photo.DevelopText.Length>4194304)throw new InvalidDataException("The catalog manifest contains an invalid photo.");
    }
    /// <summary>
    /// Writes one photo's full row set, linking rows through the ids Insert returns. Develop
    /// settings and before-settings reference each other, so one of them is patched after both
    /// exist.
    /// </summary>
    private static void AddPhoto(CatalogWriter writer,LightroomCatalogPhoto photo,long folderId,long importId,string presetName)
    {
        // RAW and DNG formats count as raw, which sets isRawFile and clears embeddedXmp and
        // incrementalWhiteBalance below.
        string extension=Path.GetExtension(photo.FileName).TrimStart('.');bool raw=photo.Format is "RAW"or"DNG";
        // ToUniversalTime treats an Unspecified kind as local time before the offset from the 2001
        // epoch is taken.
        double modTime=(photo.LastWriteTimeUtc.ToUniversalTime()-Epoch).TotalSeconds;double synchronized=(photo.SynchronizedTimeUtc.ToUniversalTime()-Epoch).TotalSeconds;
        // importHash is capture seconds since the epoch, taken without time-zone conversion, then
        // ":" and the file name, then ":" and the length. Example: a capture 60 seconds after the
        // epoch for IMG_1.CR3 of 1024 bytes gives "60:IMG_1.CR3:1024".
        long file=writer.Insert("AgLibraryFile",("id_global",NewId()),("folder",folderId),("baseName",Path.GetFileNameWithoutExtension(photo.FileName)),("extension",extension),("idx_filename",photo.FileName),("lc_idx_filename",photo.FileName.ToLowerInvariant()),("lc_idx_filenameExtension",extension.ToLowerInvariant()),("originalFilename",photo.OriginalFileName),("modTime",modTime),("externalModTime",modTime),("sidecarExtensions",photo.SidecarExtension),("importHash",((photo.CaptureTime-DateTime.SpecifyKind(Epoch,DateTimeKind.Unspecified)).TotalSeconds.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+":"+photo.FileName+":"+photo.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        // An unknown size gives -1. Otherwise the ratio is width over height, and the next line
        // inverts it for rotated orientations: 6000×4000 gives 1.5, or about 0.667 with "AD".
        double ratio=photo.Width>0&&photo.Height>0?(double)photo.Width/photo.Height:-1;
        if(photo.Orientation is "AD"or"DA"or"CB"or"BC"&&ratio>0)ratio=1/ratio;
        // captureTime keeps milliseconds and carries no offset. A zero width or height is stored
        // as NULL.
        long image=writer.Insert("Adobe_images",("id_global",NewId()),("rootFile",file),("captureTime",photo.CaptureTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture)),("fileFormat",photo.Format),("fileWidth",photo.Width==0?null:photo.Width),("fileHeight",photo.Height==0?null:photo.Height),("orientation",photo.Orientation),("aspectRatioCache",ratio),("pyramidIDCache","none"),("touchTime",Now()));
        // A lower-case hex MD5 of the UTF-8 develop text, shared by the settings, before-settings
        // and history rows.
        string digest=Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(photo.DevelopText))).ToLowerInvariant();
        // One GUID serves as both the settings' historySettingsID and the history step's
        // id_global, linking the two rows.
        string historyId=NewId();
        long develop=writer.Insert("Adobe_imageDevelopSettings",("image",image),("text",photo.DevelopText),("digest",digest),("processVersion",photo.ProcessVersion),("whiteBalance",photo.WhiteBalance),("grayscale",photo.Grayscale?1:0),("hasDevelopAdjustmentsEx",photo.HasAdjustments?1:0),("croppedWidth","uncropped"),("profileCorrections",photo.LensProfileEnable),("removeChromaticAberration",photo.AutoLateralCA),("historySettingsID",historyId),("allowFastRender",1));
        long before=writer.Insert("Adobe_imageDevelopBeforeSettings",("developSettings",develop),("beforeText",photo.DevelopText),("beforeDigest",digest),("beforeHasDevelopAdjustments",photo.HasAdjustments?1:0));
        writer.Execute("UPDATE Adobe_imageDevelopSettings SET beforeSettingsIDCache = $before WHERE id_local = $id",("$before",before),("$id",develop));
        // An adjusted photo's history step is named after the preset; an unadjusted one is named
        // "Import".
        writer.Insert("Adobe_libraryImageDevelopHistoryStep",("id_global",historyId),("image",image),("dateCreated",Now()),("text",photo.DevelopText),("digest",digest),("hasDevelopAdjustments",photo.HasAdjustments?1:0),("name",photo.HasAdjustments?"Ralrivo: "+presetName:"Import"));
        long properties=writer.Insert("Adobe_imageProperties",("id_global",NewId()),("image",image),("propertiesString","properties = {\n}\n"));
        // The image row was inserted before its develop and properties rows, so its cache columns
        // are filled in now.
        writer.Execute("UPDATE Adobe_images SET developSettingsIDCache = $develop, propertiesCache = $properties WHERE id_local = $id",("$develop",develop),("$properties",properties),("$id",image));
        writer.Insert("Adobe_AdditionalMetadata",("id_global",NewId()),("image",image),("isRawFile",raw?1:0),("additionalInfoSet",1),("embeddedXmp",raw?0:1),("incrementalWhiteBalance",raw?0:1),("metadataVersion",4),("lastSynchronizedTimestamp",synchronized),("xmp",photo.DescriptiveXmp));
        writer.Insert("AgLibraryImportImage",("image",image),("import",importId));
        writer.Insert("AgDevelopAdditionalMetadata",("image",image),("hasCAISign",0),("hasDepthMap",0));
        writer.Insert("AgLibraryImageAttributes",("image",image));writer.Insert("AgSourceColorProfileConstants",("image",image));writer.Insert("AgLibraryIPTC",("image",image));
        writer.Insert("AgMetadataSearchIndex",("image",image),("searchIndex",photo.FileName.ToLowerInvariant()));
        // Camera model, serial and lens go through Intern, so repeated values share one row and
        // blank ones become NULL references.
        writer.Insert("AgHarvestedExifMetadata",("image",image),("dateYear",photo.CaptureTime.Year),("dateMonth",photo.CaptureTime.Month),("dateDay",photo.CaptureTime.Day),("cameraModelRef",writer.Intern("AgInternedExifCameraModel",photo.CameraModel)),("cameraSNRef",writer.Intern("AgInternedExifCameraSN",photo.CameraSerial)),("lensRef",writer.Intern("AgInternedExifLens",photo.Lens)),("isoSpeedRating",photo.Iso),("focalLength",photo.FocalLength),("aperture",photo.Aperture),("shutterSpeed",photo.ShutterSpeed));
        // The change-counter row goes through Execute, not Insert, so it takes no id_local from
        // the counter.
        writer.Insert("AgHarvestedIptcMetadata",("image",image));writer.Insert("AgHarvestedDNGMetadata",("image",image),("isDNG",photo.Format=="DNG"?1:0));writer.Execute("INSERT INTO AgLibraryImageChangeCounter(image) VALUES ($image)",("$image",image));
    }
    private static string NewId()=>Guid.NewGuid().ToString("D").ToUpperInvariant();
    private static double Now()=>(DateTime.UtcNow-Epoch).TotalSeconds;

    /// <summary>
    /// Opens read-only and rejects unsupported schemas. Paths come back as root path, folder and
    /// file joined with "/".
    /// </summary>
    public static IReadOnlyList<string> ReadPhotoPaths(string catalogPath)
    {using var db=OpenCatalog(catalogPath,false);ValidateCatalog(db);return ReadPaths(db).Select(p=>p.Path).ToArray(); }
    /// <summary>
    /// A missing or empty store provider ID throws rather than returning an empty identity.
    /// </summary>
    public static string ReadIdentity(string catalogPath)
    {using var db=OpenCatalog(catalogPath,false);ValidateCatalog(db);return Convert.ToString(Scalar(db,"SELECT value FROM Adobe_variablesTable WHERE name='Adobe_storeProviderID'"),System.Globalization.CultureInfo.InvariantCulture) is {Length:>0} identity?identity:throw new InvalidDataException("Catalog identity is missing.");}
    /// <summary>
    /// Never writes to source. Its photos are copied to output, and only inventory paths not yet
    /// cataloged under the manifest's root are added there. The result carries the new total and
    /// the added paths.
    /// </summary>
    public static LightroomCatalogUpdate Append(string source,LightroomCatalogManifest manifest,string output,CancellationToken ct=default)
    {
        if(File.Exists(output))throw new IOException("The update output already exists.");StringComparer comparer=manifest.PathsCaseSensitive?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase;string rootPath=NormalizePath(manifest.PhotoFolder);
        // When the manifest has no explicit path list, the inventory is just the photos that carry
        // metadata.
        IReadOnlyList<string> inventory=manifest.PhotoPaths??manifest.Photos.Select(RelativePath).ToArray();if(inventory.Count is <1 or >100000)throw new InvalidDataException("Invalid folder inventory.");var paths=new HashSet<string>(comparer);
        foreach(string path in inventory){ValidateRelativePath(path);paths.Add(path);}
        // Each metadata photo must appear in the inventory, and only once. Inventory entries
        // without metadata are allowed as long as they are already cataloged.
        var metadata=new Dictionary<string,LightroomCatalogPhoto>(comparer);foreach(var photo in manifest.Photos){ValidatePhoto(photo);string path=RelativePath(photo);ValidateRelativePath(path);if(!paths.Contains(path)||!metadata.TryAdd(path,photo))throw new InvalidDataException("Photo metadata does not match the inventory.");}
        // The source is validated and the copy refuses to overwrite, both before the try block, so
        // an existing output file is never deleted by the cleanup below.
        using(var check=OpenCatalog(source,false))ValidateCatalog(check);ct.ThrowIfCancellationRequested();File.Copy(source,output,false);
        try
        {
        using var db=OpenCatalog(output,true);var existing=ReadPaths(db).Select(p=>p.Path).ToHashSet(comparer);
        // Inventory paths are made absolute the way ReadPaths builds them: root "C:/Shoots" plus
        // "a/b.jpg" gives "C:/Shoots/a/b.jpg". The sort fixes insertion order.
        string[] newPaths=paths.Where(p=>!existing.Contains(rootPath+"/"+p)).OrderBy(p=>p,comparer).ToArray();
        int before=Convert.ToInt32(Scalar(db,"SELECT count(*) FROM Adobe_images"),System.Globalization.CultureInfo.InvariantCulture);
        // With nothing new, the unchanged copy is kept and the current count is returned.
        if(before+newPaths.Length>100000)throw new InvalidDataException("Catalog photo limit exceeded.");if(newPaths.Length==0)return new(before,Array.Empty<string>());
        if(newPaths.Any(p=>!metadata.ContainsKey(p)))throw new InvalidDataException("Metadata for a new photo is missing; rescan the folder.");
        // Exactly one root folder must match the manifest's root after normalization. The first
        // free id is worked out before the transaction begins.
        var roots=ReadRoots(db).Where(r=>comparer.Equals(NormalizePath(r.Path),rootPath)).ToArray();if(roots.Length!=1)throw new InvalidDataException("The catalog folder changed. Relink it in Lightroom before updating.");long root=roots[0].Id;long nextId=NextEntityId(db);
        using var transaction=db.BeginTransaction();
        var writer=new CatalogWriter(db,transaction)
        {NextId=nextId};
        // Existing folder paths are keyed without their trailing slash so they match
        // RelativeDirectory. On comparer collisions the first row wins.
        var folders=new Dictionary<string,long>(comparer);using(var command=db.CreateCommand()){command.Transaction=transaction;command.CommandText="SELECT id_local,pathFromRoot FROM AgLibraryFolder WHERE rootFolder=$root";command.Parameters.AddWithValue("$root",root);using var reader=command.ExecuteReader();while(reader.Read())folders.TryAdd(reader.GetString(1).TrimEnd('/'),reader.GetInt64(0));}
        // Updates an existing variable; if no row changed, it inserts one instead.
        void SetVariable(string name,long value)
        {writer.Execute("UPDATE Adobe_variablesTable SET value=$value WHERE name=$name",("$value",value),("$name",name)); if(Convert.ToInt32(Scalar(db,"SELECT changes()"))==0)writer.Variable(name,value);}
        long import=writer.Insert("AgLibraryImport",("importDate",DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)),("imageCount",newPaths.Length));
        foreach(string path in newPaths)
        {
            ct.ThrowIfCancellationRequested();var photo=metadata[path];if(!folders.TryGetValue(photo.RelativeDirectory,out long folder)){folder=writer.Insert("AgLibraryFolder",("id_global",NewId()),("rootFolder",root),("pathFromRoot",photo.RelativeDirectory.Length==0?"":photo.RelativeDirectory+"/"));folders.Add(photo.RelativeDirectory,folder);}AddPhoto(writer,photo,folder,import,manifest.PresetName);
        }
        // Cancellation is checked one last time before the commit. After that point only the
        // integrity check can still discard the file.
        SetVariable("lastImportID",import);SetVariable("Adobe_entityIDCounter",checked(writer.NextId+100));ct.ThrowIfCancellationRequested();transaction.Commit();
        if(!Equals(Scalar(db,"PRAGMA integrity_check"),"ok"))throw new InvalidDataException("The updated catalog failed its integrity check.");return new(before+newPaths.Length,newPaths);
        }catch{File.Delete(output);throw;}
    }
    /// <summary>
    /// Example: "C:\Shoots\" becomes "C:/Shoots". All trailing slashes are removed, none are added.
    /// </summary>
    public static string NormalizePath(string path)=>path.Replace('\\','/').TrimEnd('/');
    private static string RelativePath(LightroomCatalogPhoto photo)=>photo.RelativeDirectory.Length==0?photo.FileName:photo.RelativeDirectory+"/"+photo.FileName;
    /// <summary>
    /// Empty segments are rejected, and with them leading, trailing and doubled slashes: "a//b.jpg"
    /// fails, "a/b.jpg" passes.
    /// </summary>
    public static void ValidateRelativePath(string path){if(string.IsNullOrWhiteSpace(path)||path.Length>4096||path.IndexOfAny(['\\',':','\0'])>=0||path.Split('/').Any(p=>p is ""or"."or".."))throw new InvalidDataException("Invalid relative photo path.");}
    /// <summary>
    /// Write mode opens an existing file only and never creates one. The connection is disposed if
    /// opening fails.
    /// </summary>
    private static SqliteConnection OpenCatalog(string path,bool write){var builder=new SqliteConnectionStringBuilder{DataSource=path,Mode=write?SqliteOpenMode.ReadWrite:SqliteOpenMode.ReadOnly,Pooling=false};var connection=new SqliteConnection(builder.ToString());
        try{connection.Open();return connection;}catch{connection.Dispose();throw;}}
    private static object? Scalar(SqliteConnection db,string sql){using var command=db.CreateCommand();command.CommandText=sql;return command.ExecuteScalar();}
    /// <summary>
    /// Keys are "type:name", such as "table:Adobe_images". Each statement is trimmed, its trailing
    /// semicolon dropped and its whitespace collapsed, so formatting differences don't count as
    /// schema changes.
    /// </summary>
    private static Dictionary<string,string> Schema(SqliteConnection db)
    {using var command=db.CreateCommand();command.CommandText="SELECT type,name,sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY name";using var reader=command.ExecuteReader();var values=new Dictionary<string,string>(StringComparer.Ordinal);while(reader.Read())values.Add(reader.GetString(0)+":"+reader.GetString(1),System.Text.RegularExpressions.Regex.Replace(reader.GetString(2).Trim().TrimEnd(';'),@"\s+"," "));return values;}private static void ValidateCatalog(SqliteConnection db)
    {var actual=Schema(db);if(actual.Count!=SupportedSchema.Value.Count||SupportedSchema.Value.Any(p=>!actual.TryGetValue(p.Key,out string? sql)||sql!=p.Value))throw new InvalidDataException("This catalog schema is not supported for cloud updates. The original was preserved.");
    // Beyond an exact match on object count and on each normalized statement, the catalog must
    // report DB version 1500000 and pass the integrity check.
    if(Convert.ToString(Scalar(db,"SELECT value FROM Adobe_variablesTable WHERE name='Adobe_DBVersion'"))!="1500000"||!Equals(Scalar(db,"PRAGMA integrity_check"),"ok"))throw new InvalidDataException("The catalog version or integrity check failed.");}
    private static List<(long Id,string Path)> ReadRoots(SqliteConnection db){using var command=db.CreateCommand();command.CommandText="SELECT id_local,absolutePath FROM AgLibraryRootFolder";using var reader=command.ExecuteReader();var values=new List<(long,string)>();while(reader.Read())values.Add((reader.GetInt64(0),reader.GetString(1)));return values;}
    /// <summary>
    /// Rebuilds each file's absolute path as normalized root, "/", the folder path plus "/" when it
    /// is non-empty, then the file name. Example: "C:/Shoots/", "a/" and "b.jpg" give
    /// "C:/Shoots/a/b.jpg".
    /// </summary>
    private static List<(long File,string Path)> ReadPaths(SqliteConnection db){using var command=db.CreateCommand();command.CommandText="SELECT f.id_local,r.absolutePath,d.pathFromRoot,f.idx_filename FROM AgLibraryFile f JOIN AgLibraryFolder d ON f.folder=d.id_local JOIN AgLibraryRootFolder r ON d.rootFolder=r.id_local";using var reader=command.ExecuteReader();var values=new List<(long,string)>();while(reader.Read())values.Add((reader.GetInt64(0),NormalizePath(reader.GetString(1))+"/"+(reader.GetString(2).Length==0?"":NormalizePath(reader.GetString(2))+"/")+reader.GetString(3)));return values;}
    /// <summary>
    /// Returns one past the largest of the stored entity counter and every id_local in the schema's
    /// tables, so new rows can't collide with existing ones.
    /// </summary>
    private static long NextEntityId(SqliteConnection db)
    {
        // The value is cast because variables may hold the counter as text. A missing row counts
        // as 0.
        long max=Convert.ToInt64(Scalar(db,"SELECT COALESCE(MAX(CAST(value AS INTEGER)),0) FROM Adobe_variablesTable WHERE name='Adobe_entityIDCounter'"));
        foreach(string key in SupportedSchema.Value.Keys.Where(k=>k.StartsWith("table:",StringComparison.Ordinal)))
        {
            // Strips the "table:" prefix from the schema key. Tables without an id_local column
            // are skipped.
            string table=key[6..];using var command=db.CreateCommand();command.CommandText="SELECT count(*) FROM pragma_table_info($table) WHERE name='id_local'";command.Parameters.AddWithValue("$table",table);
            if(Convert.ToInt32(command.ExecuteScalar())==0)continue;
            // The table name is quoted, with any embedded double quotes doubled.
            max=Math.Max(max,Convert.ToInt64(Scalar(db,"SELECT COALESCE(MAX(id_local),0) FROM \""+table.Replace("\"","\"\"")+"\"")));
        }
        return checked(max+1);
    }
}
