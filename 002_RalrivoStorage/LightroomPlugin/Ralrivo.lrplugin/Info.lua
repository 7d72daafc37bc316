--[[ The Ralrivo Lightroom Classic plug-in: it tells Ralrivo it is running and builds previews and
exports JPGs for the jobs Ralrivo leaves in the exchange folder (described in RalrivoExchange.lua). ]]
return {
    LrSdkVersion = 10.0,
    LrSdkMinimumVersion = 6.0,
    LrToolkitIdentifier = 'com.ralrivo.lightroom',
    LrPluginName = 'Ralrivo',
    LrInitPlugin = 'RalrivoInit.lua',
    LrForceInitPlugin = true,
    LrShutdownPlugin = 'RalrivoShutdown.lua',
    VERSION = { major = 1, minor = 0, revision = 0 },
}
