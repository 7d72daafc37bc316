-- Lightroom unloads the plug-in: the tasks stop and the heartbeat goes stale.
_G.ralrivoRunning = false
