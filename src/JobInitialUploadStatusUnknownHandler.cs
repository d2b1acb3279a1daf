/*
 * Event signature reporting that an initial upload's outcome could not be determined.
 */
using System;

namespace RenriNex
{
    internal delegate void JobInitialUploadStatusUnknownHandler(Guid projectId, Guid threadId);
}
