/*
 * Event signature reporting that an initial upload, identified by project and thread, completed.
 */
using System;

namespace RenriNex
{
    internal delegate void JobInitialUploadCompletedHandler(Guid projectId, Guid threadId);
}
