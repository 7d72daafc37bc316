-- Every table and column LightroomCatalogManifestWriter inserts, updates and reads, nothing more.
-- Catalogs are validated against this exact text (whitespace aside), so any change here makes
-- existing catalogs unsupported for updates.
CREATE TABLE Adobe_variablesTable (id_local INTEGER PRIMARY KEY, id_global, name, type, value);
CREATE TABLE MigrationSchemaVersion (version);
CREATE TABLE LrMobileSyncChangeCounter (id, changeCounter);
CREATE TABLE AgLibraryKeyword (id_local INTEGER PRIMARY KEY, id_global, dateCreated, genealogy);
CREATE TABLE AgLibraryRootFolder (id_local INTEGER PRIMARY KEY, id_global, absolutePath, name, relativePathFromCatalog);
CREATE TABLE AgLibraryFolder (id_local INTEGER PRIMARY KEY, id_global, rootFolder, pathFromRoot);
CREATE TABLE AgLibraryImport (id_local INTEGER PRIMARY KEY, importDate, imageCount);
CREATE TABLE AgLibraryFile (id_local INTEGER PRIMARY KEY, id_global, folder, baseName, extension, idx_filename, lc_idx_filename, lc_idx_filenameExtension, originalFilename, modTime, externalModTime, sidecarExtensions, importHash);
CREATE TABLE Adobe_images (id_local INTEGER PRIMARY KEY, id_global, rootFile, captureTime, fileFormat, fileWidth, fileHeight, orientation, aspectRatioCache, pyramidIDCache, touchTime, developSettingsIDCache, propertiesCache);
CREATE TABLE Adobe_imageDevelopSettings (id_local INTEGER PRIMARY KEY, image, text, digest, processVersion, whiteBalance, grayscale, hasDevelopAdjustmentsEx, croppedWidth, profileCorrections, removeChromaticAberration, historySettingsID, allowFastRender, beforeSettingsIDCache);
CREATE TABLE Adobe_imageDevelopBeforeSettings (id_local INTEGER PRIMARY KEY, developSettings, beforeText, beforeDigest, beforeHasDevelopAdjustments);
CREATE TABLE Adobe_libraryImageDevelopHistoryStep (id_local INTEGER PRIMARY KEY, id_global, image, dateCreated, text, digest, hasDevelopAdjustments, name);
CREATE TABLE Adobe_imageProperties (id_local INTEGER PRIMARY KEY, id_global, image, propertiesString);
CREATE TABLE Adobe_AdditionalMetadata (id_local INTEGER PRIMARY KEY, id_global, image, isRawFile, additionalInfoSet, embeddedXmp, incrementalWhiteBalance, metadataVersion, lastSynchronizedTimestamp, xmp);
CREATE TABLE AgLibraryImportImage (id_local INTEGER PRIMARY KEY, image, import);
CREATE TABLE AgDevelopAdditionalMetadata (id_local INTEGER PRIMARY KEY, image, hasCAISign, hasDepthMap);
CREATE TABLE AgLibraryImageAttributes (id_local INTEGER PRIMARY KEY, image);
CREATE TABLE AgSourceColorProfileConstants (id_local INTEGER PRIMARY KEY, image);
CREATE TABLE AgLibraryIPTC (id_local INTEGER PRIMARY KEY, image);
CREATE TABLE AgMetadataSearchIndex (id_local INTEGER PRIMARY KEY, image, searchIndex);
CREATE TABLE AgInternedExifCameraModel (id_local INTEGER PRIMARY KEY, value, searchIndex);
CREATE TABLE AgInternedExifCameraSN (id_local INTEGER PRIMARY KEY, value, searchIndex);
CREATE TABLE AgInternedExifLens (id_local INTEGER PRIMARY KEY, value, searchIndex);
CREATE TABLE AgHarvestedExifMetadata (id_local INTEGER PRIMARY KEY, image, dateYear, dateMonth, dateDay, cameraModelRef, cameraSNRef, lensRef, isoSpeedRating, focalLength, aperture, shutterSpeed);
CREATE TABLE AgHarvestedIptcMetadata (id_local INTEGER PRIMARY KEY, image);
CREATE TABLE AgHarvestedDNGMetadata (id_local INTEGER PRIMARY KEY, image, isDNG);
CREATE TABLE AgLibraryImageChangeCounter (image);
