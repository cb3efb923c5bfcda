/*
 * Holds distribution constants; PerUser chooses per-user or machine-wide registration.
 */
namespace IxteTix.Setup {
internal static class Distribution {
  public const string Name="IxteTix";
  public const string Channel="website";
  public static readonly bool PerUser;
}}
