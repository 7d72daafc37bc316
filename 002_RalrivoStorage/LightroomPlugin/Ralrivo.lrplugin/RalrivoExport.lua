--[[ Exports every photo of the open catalog as a JPG into the job's output folder, reporting the
count after each photo. ]]
local LrApplication = import 'LrApplication'
local LrExportSession = import 'LrExportSession'
local Exchange = require 'RalrivoExchange'

local M = {}

function M.run(job)
    local photos = LrApplication.activeCatalog():getAllPhotos()
    local session = LrExportSession {
        photosToExport = photos,
        exportSettings = {
            LR_format = 'JPEG',
            LR_jpeg_quality = 0.9,
            LR_export_colorSpace = 'sRGB',
            LR_export_destinationType = 'specificFolder',
            LR_export_destinationPathPrefix = job.output,
            LR_export_useSubfolder = false,
            LR_collisionHandling = 'overwrite',
            LR_size_doConstrain = false,
        },
    }
    local counts = { stage = 'exporting', exported = 0, total = #photos }
    Exchange.progress(job, counts)
    for _, rendition in session:renditions() do
        if Exchange.cancelled(job) then
            Exchange.result(job, { succeeded = false, error = 'Cancelled.', exported = counts.exported, total = counts.total })
            return
        end
        local ok, message = rendition:waitForRender()
        if not ok then
            Exchange.result(job, { succeeded = false, error = tostring(message), exported = counts.exported, total = counts.total })
            return
        end
        counts.exported = counts.exported + 1
        Exchange.progress(job, counts)
    end
    Exchange.result(job, { succeeded = true, exported = counts.exported, total = counts.total })
end

return M
