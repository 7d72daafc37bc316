--[[ Runs while Lightroom has the plug-in loaded: one task writes the heartbeat, one takes the jobs
for the open catalog and runs them one at a time. ]]
local LrApplication = import 'LrApplication'
local LrFileUtils = import 'LrFileUtils'
local LrPathUtils = import 'LrPathUtils'
local LrTasks = import 'LrTasks'
local Exchange = require 'RalrivoExchange'

_G.ralrivoRunning = true

LrTasks.startAsyncTask(function()
    while _G.ralrivoRunning do
        Exchange.heartbeat(LrApplication.activeCatalog():getPath())
        LrTasks.sleep(2)
    end
end)

local function run(job)
    if job.kind == 'preview' then
        require('RalrivoPreviews').run(job)
    elseif job.kind == 'export'
        and LrFileUtils.exists(LrPathUtils.child(_PLUGIN.path, 'RalrivoExport.lua')) then
        require('RalrivoExport').run(job)
    else
        Exchange.result(job, { succeeded = false, error = 'This Ralrivo plug-in cannot run "' .. tostring(job.kind) .. '" jobs.' })
    end
end

LrTasks.startAsyncTask(function()
    while _G.ralrivoRunning do
        local catalogPath = LrApplication.activeCatalog():getPath()
        for _, job in ipairs(Exchange.pending()) do
            if job.catalog and Exchange.samePath(job.catalog, catalogPath) then
                LrFileUtils.delete(job.path)
                local ok, message = LrTasks.pcall(run, job)
                if not ok then
                    Exchange.result(job, { succeeded = false, error = tostring(message) })
                end
            end
        end
        LrTasks.sleep(0.5)
    end
end)
