/*
 * Tests cover profile handling through the video and home view models: applying a profile to the
 * draft, saving under a prompted name, deleting, validating names, refusing without a phone,
 * restarting on selection while streaming, and automatic mode. Prompt answers come from the test
 * dialogs. Saved profiles are checked by reopening ProfileService on the same data folder.
 */
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Tests;

public class ProfileTests
{
    [Fact]
    public void ApplySaveAndDeleteProfiles()
    {
        using var app = new TestApp().Connected();
        var video = app.Host.Video;
        video.SelectedProfile = app.Host.Profiles.Find("Máxima calidad");
        video.ApplySelectedProfileCommand.Execute(null);
        var draft = app.Host.Controller.Draft;
        // Applying Máxima calidad loads 4K, H.265 and 40 Mbps into the draft, and the selection is
        // mirrored on the home view.
        Assert.Equal(("Máxima calidad", 3840, "h265", 40.0), (draft.SourceLabel, draft.SelectedResolution!.Width, draft.SelectedCodec!.Codec, draft.CustomMbps));
        Assert.Equal("Máxima calidad", app.Host.Home.SelectedProfile?.Name);

        app.Dialogs.PromptAnswer = "  Mío ";
        // The prompted name "  Mío " is trimmed to Mío before saving, and the new profile is not
        // built-in.
        video.SaveAsProfileCommand.Execute(null);
        Assert.Equal(("Mío", false), (video.SelectedProfile!.Name, video.SelectedProfile.BuiltIn));
        // A new ProfileService on the same folder finds the profile under a lowercase name, so the
        // save reached disk and lookup ignores case.
        Assert.NotNull(new Services.ProfileService(app.DataDir).Find("mío"));
        Assert.True(video.DeleteProfileCommand.CanExecute(null));
        video.DeleteProfileCommand.Execute(null);
        Assert.Null(app.Host.Profiles.Find("Mío"));
        Assert.False(video.CanDeleteProfile);
    }

    [Fact]
    public void ProfileNamesAreValidatedAndBuiltInsCannotBeDeleted()
    {
        using var app = new TestApp().Connected();
        var video = app.Host.Video;
        app.Dialogs.PromptAnswer = "streaming";
        video.SaveAsProfileCommand.Execute(null);
        // A name matching a built-in profile is rejected, and a blank name gets its own message.
        Assert.Equal("Ese nombre corresponde a un perfil integrado.", app.Dialogs.LastValidation);
        app.Dialogs.PromptAnswer = " ";
        video.SaveAsProfileCommand.Execute(null);
        Assert.Equal("Escribe un nombre.", app.Dialogs.LastValidation);

        int count = app.Host.Profiles.All.Count;
        video.SelectedProfile = app.Host.Profiles.All[0];
        // Deleting All[0] leaves the profile count unchanged, and Find(null) gives null.
        video.DeleteProfileCommand.Execute(null);
        Assert.Equal(count, app.Host.Profiles.All.Count);
        Assert.Null(app.Host.Profiles.Find(null));
    }

    [Fact]
    public void ProfileWithoutAPhoneIsRefusedAndSelectingOneWhileStreamingRestarts()
    {
        using (var idle = new TestApp(start: false))
        {
            // Without a phone both calls refuse, and each posts a notice, with the keys in the
            // order profile then auto.
            Assert.False(idle.Host.Controller.ApplyProfile(idle.Host.Profiles.All[0]));
            Assert.Null(idle.Host.Controller.ApplyAutoMode(announce: true));
            Assert.Equal(["profile", "auto"], idle.NotificationKeys);
        }
        using var app = new TestApp().Streaming();
        app.Host.Home.SelectedProfile = app.Host.Profiles.Find("Baja latencia");
        // Selecting a profile while streaming restarts the stream with its values (1280 wide, 60
        // fps, 1 s keyframes) and turns automatic mode off.
        app.WaitFor(() => app.Session.EffectiveConfig is { Width: 1280, Fps: 60, KeyframeIntervalSec: 1 }, "restart");
        Assert.False(app.Host.Settings.Current.UseAutoMode);
    }

    [Fact]
    public void AutomaticModePlansForThePhoneAndStarts()
    {
        using var app = new TestApp().Connected();
        // Auto mode fills the draft with the Automatic preset, saves UseAutoMode, and starts
        // streaming without any further command.
        app.Host.Home.AutoModeCommand.Execute(null);
        var draft = app.Host.Controller.Draft;
        Assert.Equal(("Automático", BitratePreset.Automatic), (draft.SourceLabel, draft.SelectedBitratePreset!.Preset));
        Assert.StartsWith("Modo automático · 1080p · 30 FPS", app.Host.Home.AutoSummaryText);
        Assert.True(app.Host.Settings.Current.UseAutoMode);
        app.WaitFor(() => app.Session.IsStreaming, "auto start");
    }
}
