--[[ The file exchange with Ralrivo (the app's side is LightroomPluginExchange.cs). The exchange
folder is the one Ralrivo prepared this plug-in in, unless Lightroom was started by Ralrivo with
RALRIVO_LIGHTROOM_EXCHANGE. heartbeat.json says which catalog is open; jobs/<id>.job holds
key=value lines (kind, catalog, permit, output); this side answers with jobs/<id>.progress.json
and jobs/<id>.result.json and stops when jobs/<id>.cancel appears. ]]
local LrFileUtils = import 'LrFileUtils'
local LrPathUtils = import 'LrPathUtils'

local M = {}

local ok, configured = pcall(os.getenv, 'RALRIVO_LIGHTROOM_EXCHANGE')
M.folder = (ok and configured and configured ~= '') and configured or LrPathUtils.parent(_PLUGIN.path)
M.jobs = LrPathUtils.child(M.folder, 'jobs')

local function quote(value)
    return '"' .. tostring(value):gsub('[%c"\\]', function(c)
        if c == '"' or c == '\\' then return '\\' .. c end
        return string.format('\\u%04x', string.byte(c))
    end) .. '"'
end

local function json(fields)
    local parts = {}
    for key, value in pairs(fields) do
        local text = type(value) == 'string' and quote(value) or tostring(value)
        parts[#parts + 1] = quote(key) .. ':' .. text
    end
    return '{' .. table.concat(parts, ',') .. '}'
end

-- Written to a .tmp name and renamed, so Ralrivo never reads half a file.
local function write(path, text)
    local temporary = path .. '.tmp'
    local file = assert(io.open(temporary, 'wb'))
    file:write(text)
    file:close()
    os.remove(path)
    os.rename(temporary, path)
end

function M.samePath(a, b)
    if WIN_ENV or MAC_ENV then return a:lower() == b:lower() end
    return a == b
end

function M.heartbeat(catalogPath)
    LrFileUtils.createAllDirectories(M.folder)
    write(LrPathUtils.child(M.folder, 'heartbeat.json'), json { catalogPath = catalogPath })
end

-- The jobs waiting in the exchange, each a table of its key=value lines plus id and path.
function M.pending()
    local found = {}
    if not LrFileUtils.exists(M.jobs) then return found end
    for path in LrFileUtils.files(M.jobs) do
        if path:sub(-4) == '.job' then
            local job = { path = path, id = LrPathUtils.removeExtension(LrPathUtils.leafName(path)) }
            for line in io.lines(path) do
                local key, value = line:match('^(%w+)=(.*)$')
                if key then job[key] = value end
            end
            found[#found + 1] = job
        end
    end
    return found
end

function M.progress(job, fields)
    write(LrPathUtils.child(M.jobs, job.id .. '.progress.json'), json(fields))
end

function M.result(job, fields)
    write(LrPathUtils.child(M.jobs, job.id .. '.result.json'), json(fields))
end

function M.cancelled(job)
    return LrFileUtils.exists(LrPathUtils.child(M.jobs, job.id .. '.cancel')) == 'file'
end

return M
