/*
 * Declares what an upload info controller exposes: read-only domain, base directory, username
 * preselection and hash strings, login, logout, registration and password actions, and a hand-over
 * of chosen files with recipient and service.
 */
using RenriNex.Model;
using System.Collections.Generic;
using System.Windows.Controls;

namespace RenriNex.View;

public interface IUploadInfoController
{
    string Domain { get; }
    string BaseDir { get; }

    string UsernamePreselection { get; }
    string WorkparamsHash { get; }

    void Login();
    void Logout();
    void ShowRegistrationForm();
    void ShowLoginForm();

    void SignIn(RegistrationInfo info);

    void FindoutMore();

    void OpenDentalShareWithCurrentGroup();
    void ForgotPassword();
    void ApplyFileSelection(IEnumerable<string> filesSelected, string recipientName, ServiceInfo requestedService);

    /// <summary>
    /// Unlike the other properties, the project id can also be assigned by callers.
    /// </summary>
    string ProjectId { set;  get; }
}
