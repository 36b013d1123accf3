// Stand-in for the password service's shared types, which can't be had here. Only the members
// that Back end calls are declared.
namespace PasswordManagementCommon
{
  public enum Target
  {
    Database
  }
}
