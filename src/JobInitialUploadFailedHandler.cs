/*
 * Event signature reporting that an initial upload failed, with a reason text.
 */
using System;

namespace RenriNex
{
    internal delegate void JobInitialUploadFailedHandler(Guid projectId, Guid threadId, string reason);
}
