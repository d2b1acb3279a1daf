/*
 * Bundles what a finished upload dialog returns: the logged-in credentials, the recipient, the
 * requested service and the chosen file paths, all fixed at construction.
 */
using System.Collections.Generic;
using RenriNex.Model;

#nullable disable

namespace RenriNex.View;

public class UploadInfo
{
  public string UserName { get; private set; }

  public string Password { get; private set; }

  public string RecipientName { get; private set; }

  public IEnumerable<string> FilesToUpload { get; private set; }

  public ServiceInfo RequestedService { get; private set; }

  /// <summary>
  /// The targetUser argument becomes RecipientName, and the files sequence is kept as the same
  /// reference rather than a copy.
  /// </summary>
  public UploadInfo(
    string userName,
    string password,
    string targetUser,
    ServiceInfo requestedService,
    IEnumerable<string> files2Upload)
  {
    this.UserName = userName;
    this.Password = password;
    this.RecipientName = targetUser;
    this.FilesToUpload = files2Upload;
    this.RequestedService = requestedService;
  }
}
