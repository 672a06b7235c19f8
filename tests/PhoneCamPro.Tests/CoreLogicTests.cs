/*
 * Unit tests pin down the pure planning and formatting logic: bitrate planning by size, codec and
 * transport, fitting a profile to a phone's and PC's capabilities, listing lenses, sizes, rates
 * and codecs, and the status, install-result and formatted texts the views show. Each test calls
 * static methods with inputs built inline or from TestPhone, so no engine or app host is created.
 * Several expected numbers depend on the TestPhone capability fixtures, so changing those fixtures
 * shifts assertions in more than one class here.
 */
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Tests;

public class BitratePlannerTests
{
    [Fact]
    public void AutomaticIsLowerOnWifiAndNeverAboveTheEncoderLimit()
    {
        // The final argument is a bitrate ceiling. The 4K60 case below returns exactly 3_000_000,
        // so a nonzero ceiling caps the plan. The 0 passed here must act as no cap, or usb and
        // wifi would both be 0 and the comparison would fail.
        long usb = BitratePlanner.Automatic(1920, 1080, 30, "h264", "usb", 0);
        long wifi = BitratePlanner.Automatic(1920, 1080, 30, "h264", "wifi", 0);
        Assert.True(wifi < usb);
        // For the same size and rate, the H.265 plan must come out below the H.264 plan.
        Assert.True(BitratePlanner.Automatic(1920, 1080, 30, "h265", "usb", 0) < usb);
        Assert.Equal(3_000_000, BitratePlanner.Automatic(3840, 2160, 60, "h264", "usb", 3_000_000));
    }

    [Fact]
    public void PresetsScaleFromAutomaticAndCustomAndMaximumFollowTheirSources()
    {
        // The local helper fixes 1080p30 H.264 over USB with a custom value of 12.5 Mbps, so only
        // the preset and the ceiling vary between calls.
        long Preset(BitratePreset p, long max = 0) =>
            BitratePlanner.ForPreset(p, 1920, 1080, 30, "h264", "usb", max, 12.5);
        long auto = Preset(BitratePreset.Automatic);
        Assert.Equal(auto, Preset(BitratePreset.Smart));
        Assert.True(Preset(BitratePreset.Low) < auto && auto < Preset(BitratePreset.High));
        // Custom turns the 12.5 Mbps argument into bits per second (12.5 × 1_000_000 = 12_500_000)
        // when no ceiling is given; the next line shows that a ceiling of 8_000_000 wins over it.
        Assert.Equal(12_500_000, Preset(BitratePreset.Custom));
        Assert.Equal(8_000_000, Preset(BitratePreset.Custom, max: 8_000_000));
        // Maximum takes the ceiling itself as its bitrate, here 45_000_000.
        Assert.Equal(45_000_000, Preset(BitratePreset.Maximum, max: 45_000_000));
    }

    [Fact]
    public void SmartAndAutomaticAreOnePreset() => Assert.Equal(BitratePreset.Automatic, BitratePreset.Smart);
}

public class ProfileClamperTests
{
    /// <summary>
    /// Builds a profile named P around a StreamConfig that sets only the fields the clamper checks;
    /// stabilization defaults to off.
    /// </summary>
    private static StreamProfile Profile(int w, int h, int fps, string codec, long bitrate, string stab = "off") =>
        new("P", false, new StreamConfig { Width = w, Height = h, Fps = fps, Codec = codec, Bitrate = bitrate, Stabilization = stab });

    [Fact]
    public void WithoutAPhoneThereIsNothingToClampTo() =>
        Assert.Null(ProfileClamper.Clamp(Profile(1920, 1080, 30, "h264", 8_000_000), null, TestPhone.Decoders(), null, null, "usb", false));

    [Fact]
    public void FitsEachValueToThePhoneAndPcAndSaysWhatChanged()
    {
        // 4K is only H.264-decodable here; 60 fps is not offered at 4K; H.264 is capped at 50 Mbps.
        var result = ProfileClamper.Clamp(Profile(3840, 2160, 60, "h265", 80_000_000, "eis"),
            TestPhone.Create(), TestPhone.Decoders(), null, null, "usb", audio: true)!;
        var c = result.Config;
        // Camera 0 and zoom 1.0 appear although null was passed for both, so the clamper fills
        // them in itself. The trace is: H.265 becomes H.264, 60 becomes 30 fps, 80 Mbps is cut to
        // the H.264 cap of 50_000_000, and EIS becomes off.
        Assert.Equal(("0", 1.0, 3840, 2160, 30, "h264", 50_000_000L, "off", true),
            (c.CameraId, c.ZoomRatio, c.Width, c.Height, c.Fps, c.Codec, c.Bitrate, c.Stabilization, c.Audio));
        // Four changes are reported (codec, rate, bitrate, stabilization), while the size and the
        // requested audio pass through unchanged.
        Assert.Equal(4, result.Adjustments.Count);
    }

    [Fact]
    public void KeepsTheGivenCameraAndZoomAndTakesAudioOnlyWhenOffered()
    {
        // Over Wi-Fi the 1080p request comes back as 1280×720, and audio is dropped for a phone
        // without a mic. That makes two values that differ from the request, yet exactly one
        // adjustment is listed.
        var result = ProfileClamper.Clamp(Profile(1920, 1080, 30, "h264", 8_000_000),
            TestPhone.Create(mic: false), TestPhone.Decoders(), "1", 1.0, "wifi", audio: true)!;
        Assert.Equal(("1", 1280, 720, false), (result.Config.CameraId, result.Config.Width, result.Config.Height, result.Config.Audio));
        Assert.Single(result.Adjustments);
    }

    [Fact]
    public void NearestLowerTakesTheLargestNotAboveElseTheSmallest()
    {
        ResolutionOption[] sizes = [new(3840, 2160), new(1920, 1080), new(1280, 720)];
        // 2560×1440 is not offered, so the largest size not above it, 1920×1080, is chosen.
        // 640×480 is below every size, so the smallest, 1280×720, is the fallback.
        Assert.Equal(new ResolutionOption(1920, 1080), ProfileClamper.NearestLower(sizes, 2560, 1440));
        Assert.Equal(new ResolutionOption(1280, 720), ProfileClamper.NearestLower(sizes, 640, 480));
    }
}

public class CapabilitiesTests
{
    [Fact]
    public void AMultiZoomCameraGivesOneLensPerRatioAndTheMainZoomIsOne()
    {
        var phone = TestPhone.Create();
        var lenses = Capabilities.LensOptions(phone).ToList();
        // Four lens entries come back, two of them at 1.0. A distinct-label count of four means
        // every entry still has its own label even where ratios repeat.
        Assert.Equal([0.6, 1.0, 2.0, 1.0], lenses.Select(l => l.ZoomRatio));
        Assert.Equal(3, lenses.Select(l => l.Label).Distinct().Count() - 1);
        var main = Capabilities.BestBackMainCamera(phone)!;
        Assert.Equal(("0", 1.0), (main.Id, Capabilities.MainZoom(main)));
    }

    [Fact]
    public void ListsSizesLargestFirstAndFlagsHighSpeedRates()
    {
        var cam = TestPhone.Create().Cameras[0];
        // Heights are listed largest first. At 1080p the rates ascend, and only 240 fps is flagged
        // as high-speed.
        Assert.Equal([2160, 1080, 720], Capabilities.Resolutions(cam).Select(r => r.Height));
        Assert.Equal([(30, false), (60, false), (240, true)],
            Capabilities.FrameRates(cam, 1920, 1080).Select(f => (f.Fps, f.HighSpeed)));
    }

    [Fact]
    public void CodecsNeedBothSidesAtThatSizeWithHardwareDecodingFirst()
    {
        var phone = TestPhone.Create();
        var at1080 = Capabilities.CodecOptions(phone, TestPhone.Decoders(), phone.Cameras[0], 1920, 1080).ToList();
        // At 1080p both codecs qualify, in this order, each with its own ceiling. At 4K H.265
        // drops out, which the clamp test above relies on.
        Assert.Equal([("h264", 50_000_000L), ("h265", 40_000_000L)], at1080.Select(c => (c.Codec, c.MaxBitrate)));
        var at4k = Capabilities.CodecOptions(phone, TestPhone.Decoders(), phone.Cameras[0], 3840, 2160);
        Assert.Equal(["h264"], at4k.Select(c => c.Codec));
    }
}

public class MessagesTests
{
    [Fact]
    public void ThermalLabelsAndHotFromSevereUp()
    {
        // A null status shows an em dash. IsHot is true for severe and shutdown, and false for
        // moderate and null.
        Assert.Equal("—", ErrorCatalog.ThermalLabel(null));
        Assert.Equal("Grave", ErrorCatalog.ThermalLabel("severe"));
        Assert.False(ErrorCatalog.IsHot("moderate"));
        Assert.True(ErrorCatalog.IsHot("severe"));
        Assert.True(ErrorCatalog.IsHot("shutdown"));
        Assert.False(ErrorCatalog.IsHot(null));
    }

    [Fact]
    public void MicInstallExitCodesAndStates()
    {
        Assert.Equal(Severity.Success, VirtualMic.InstallResult(0).Severity);
        // Exit code 3010 maps to a warning rather than to success, and an unmapped code such as 5
        // has its number put in the detail text.
        Assert.Equal(Severity.Warning, VirtualMic.InstallResult(3010).Severity);
        Assert.Contains("5", VirtualMic.InstallResult(5).Detail);
        Assert.Equal("boom", VirtualMic.LaunchFailed("boom").Detail);
        // A null first flag gives Unknown, here with the second flag true. True plus true gives
        // InUse.
        Assert.Equal(MicState.Unknown, VirtualMic.State(null, true));
        Assert.Equal(MicState.InUse, VirtualMic.State(true, true));
        Assert.Equal("No instalado", VirtualMic.Label(VirtualMic.State(false, false)));
    }

    [Fact]
    public void FormatTextsTheViewsShow()
    {
        Assert.Equal("—", Format.Codec(null));
        Assert.Equal("H.265", Format.Codec("hevc"));
        // Bits per second are shown in Mbps with one decimal, while BitrateKbps takes kilobits
        // directly.
        Assert.Equal("12.5 Mbps", Format.Bitrate(12_500_000));
        Assert.Equal("800 kbps", Format.BitrateKbps(800));
        Assert.Equal("4K", Format.ResolutionShort(2160, 3840));
        // 125_000 ms is 2 min 5 s and prints as 2:05. Past an hour an hours field leads, so
        // 3_601_000 ms prints as 1:00:01.
        Assert.Equal("2:05", Format.Duration(125_000));
        Assert.Equal("1:00:01", Format.Duration(3_601_000));
        // 1_572_864 bytes is 1.5 × 1_048_576, so MB here counts binary megabytes.
        Assert.Equal("1.5 MB", Format.Bytes(1_572_864));
        // Six-digit pairing codes are split into two groups of three with a space.
        Assert.Equal("123 456", Format.PairCode("123456"));
        Assert.Equal("Wi-Fi", Format.Transport("wifi"));
    }
}
