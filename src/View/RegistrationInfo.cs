/*
 * Carries the six fields of a new account request, set once in the constructor and read-only from
 * outside; UploadWindow.SignIn copies them into a SignupInformation.
 */
#nullable disable

namespace RenriNex.View;

public class RegistrationInfo
{
  public string Username { get; private set; }

  public string Password { get; private set; }

  public string Email { get; private set; }

  public string Name { get; private set; }

  public string Description { get; private set; }

  public string Homepage { get; private set; }

  /// <summary>
  /// Values are stored exactly as given, with no checks.
  /// </summary>
  public RegistrationInfo(
    string userName,
    string password,
    string email,
    string name,
    string description,
    string homepage)
  {
    this.Username = userName;
    this.Password = password;
    this.Email = email;
    this.Name = name;
    this.Description = description;
    this.Homepage = homepage;
  }
}
