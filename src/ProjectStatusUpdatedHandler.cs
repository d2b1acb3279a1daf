/*
 * Event signature reporting that a project's status changed to the given status info id.
 */
using System;

namespace RenriNex
{
    public delegate void ProjectStatusUpdatedHandler(Guid projectGuid, string statusInfoId);
}
