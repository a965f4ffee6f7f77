/// <summary>
/// Keeps the parsed profile when the previous JSON has content; otherwise it returns a fresh
/// profile.
/// </summary>
public static class ReleaseProfileContinuity {
  public static HangarProfile FirstRelease(string previousJson, HangarProfile parsed) {
    return !string.IsNullOrWhiteSpace(previousJson) ? parsed : new HangarProfile();
  }
}
