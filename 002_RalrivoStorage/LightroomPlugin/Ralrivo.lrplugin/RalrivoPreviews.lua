--[[ Builds a standard preview (by asking for a standard-size rendering) and a smart preview for
every photo of the open catalog, reporting the counts after each photo. ]]
local LrApplication = import 'LrApplication'
local LrTasks = import 'LrTasks'
local Exchange = require 'RalrivoExchange'

local M = {}

function M.run(job)
    local photos = LrApplication.activeCatalog():getAllPhotos()
    local counts = { stage = 'building', standard = 0, smart = 0, total = #photos }
    Exchange.progress(job, counts)
    for _, photo in ipairs(photos) do
        if Exchange.cancelled(job) then
            Exchange.result(job, { succeeded = false, error = 'Cancelled.', standard = counts.standard, smart = counts.smart, total = counts.total })
            return
        end
        local rendered = false
        local request = photo:requestJpegThumbnail(1440, 1440, function() rendered = true end)
        while not rendered do LrTasks.sleep(0.1) end
        request = nil
        counts.standard = counts.standard + 1
        photo:buildSmartPreview()
        counts.smart = counts.smart + 1
        Exchange.progress(job, counts)
    end
    Exchange.result(job, { succeeded = true, standard = counts.standard, smart = counts.smart, total = counts.total })
end

return M
