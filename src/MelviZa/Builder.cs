/*
 * Builds the single listed scene into an Android package named Sample.apk.
 */
using UnityEditor;

public class Builder
{
    public static void BuildAndroidSampleApp()
    {
        string[] scenes = { "Assets/Scene0.unity" };
        BuildPipeline.BuildPlayer(scenes, "Sample.apk", BuildTarget.Android, BuildOptions.None);
    }
}
