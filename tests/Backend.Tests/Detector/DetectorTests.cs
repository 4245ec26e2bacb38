/*
 * Drives the detector service end to end against a single panel: the service builds its device
 * through DetectorFactory and publishes each captured image as an ImageCapturedEvent on a shared
 * EventAggregator. Each test gets a fresh service, collects the published frames into a concurrent
 * queue and disposes the service afterwards. Acquisition tests first call InitializeAsync, and
 * SingleFrameAsync clears the queue so it can demand exactly one frame per acquisition.
 */
using System.Collections.Concurrent;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;
using MELVANOR.Hardware.Detector.Config;
using MELVANOR.Hardware.Detector.Factories;
using MELVANOR.Hardware.Detector.Services;
using Prism.Events;
using Xunit;

namespace Backend.Tests.Detector;

// DetectorService → DetectorFactory → VarexDetector → XISLApi → the native stand-in of stubs/xisl (one panel: tests of this class run one at a time)
public class DetectorTests : IDisposable
{
    private readonly EventAggregator _events = new();
    private readonly DetectorService _service;
    /// <summary>
    /// Concurrent because frames may be published from an acquisition thread while the test thread
    /// reads the count.
    /// </summary>
    private readonly ConcurrentQueue<ImageCapturedEventArgs> _frames = new();

    public DetectorTests()
    {
        _service = new DetectorService(new DetectorFactory(_events), _events);
        // Subscribing in the constructor means frames from every acquisition, single or
        // continuous, are collected.
        _events.GetEvent<ImageCapturedEvent>().Subscribe(_frames.Enqueue);
    }

    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so each test releases
    /// the panel before the next one opens it.
    /// </summary>
    public void Dispose() => _service.Dispose();

    private async Task<ImageCapturedEventArgs> SingleFrameAsync()
    {
        // Clearing first lets Assert.Single fail if the call published no frame or several.
        _frames.Clear();
        Assert.True((await _service.AcquireSingleFrameAsync()).IsSuccess);
        return Assert.Single(_frames);
    }

    [Fact]
    public async Task Initialize_ReadsInfoFromDeviceAndConfig()
    {
        // The last error message is passed as the failure text, so a failed initialization shows
        // why.
        Assert.True((await _service.InitializeAsync()).IsSuccess, _service.GetLastError().ErrorMessage);
        Assert.Equal(DetectorStatus.Ready, _service.Status);
        var info = _service.GetInfo();
        Assert.Equal((DetectorType.Varex, "Varex 1313", 1024u, 1024u, 0.127), (info.Type, info.Model, info.MaxWidth, info.MaxHeight, info.PixelSize));
    }

    [Fact]
    public async Task SingleFrame_HasConfiguredSize()
    {
        await _service.InitializeAsync();
        var frame = await SingleFrameAsync();
        // Image spec 0 of the current configuration gives the expected width and height; the
        // buffer holds one ushort per pixel.
        var spec = _service.GetCurrentConfig().GetImageSpec(0)!;
        Assert.Equal(((uint)spec.ImageWidth, (uint)spec.ImageHeight), (frame.Width, frame.Height));
        Assert.Equal(spec.ImageWidth * spec.ImageHeight, frame.ImageData.Length);
        // At least one non-zero pixel rules out an empty buffer that merely has the right length.
        Assert.Contains(frame.ImageData, v => v > 0);
    }

    [Fact]
    public async Task ContinuousAcquisition_DeliversFramesUntilStopped()
    {
        await _service.InitializeAsync();
        Assert.True((await _service.StartAcquisitionAsync()).IsSuccess);
        // Waits up to 5000 ms for at least three frames.
        Assert.True(SpinWait.SpinUntil(() => _frames.Count >= 3, 5000));
        Assert.True((await _service.StopAcquisitionAsync()).IsSuccess);
        Assert.Equal(DetectorStatus.Ready, _service.Status);
        int count = _frames.Count;
        // Once stopped, 200 ms without new frames shows the acquisition loop really ended.
        await Task.Delay(200);
        Assert.Equal(count, _frames.Count);
        // Frame numbers must run 1, 2, … count with no gaps or repeats.
        Assert.Equal(Enumerable.Range(1, count), _frames.Select(f => f.FrameNumber));
    }

    [Fact]
    public async Task Corrections_GainNeedsDarkFirst_MapsFlattenLaterFrames()
    {
        await _service.InitializeAsync();
        await _service.ApplyParametersAsync(2, 2, 60m);          // 4×4: 256×256
        var raw = await SingleFrameAsync();

        // Gain correction fails while no dark map exists; after dark correction it succeeds, and
        // bad-pixel correction follows.
        Assert.False((await _service.GainCorrectionAsync(2)).IsSuccess);
        Assert.True((await _service.DarkCorrectionAsync(2)).IsSuccess);
        Assert.True((await _service.GainCorrectionAsync(2)).IsSuccess);
        Assert.True((await _service.BadPixelCorrectionAsync()).IsSuccess);
        var corrected = await SingleFrameAsync();

        // 物体外同一行的像素：原始有固定图案，校正后平坦 | Pixels of one row outside the object: patterned raw, flat once corrected
        static int Spread(ushort[] d) => d.Skip(10 * 256).Take(256).Max() - d.Skip(10 * 256).Take(256).Min();
        // The corrected row must vary by less than a quarter of the raw row's spread.
        Assert.True(Spread(corrected.ImageData) * 4 < Spread(raw.ImageData), $"{Spread(corrected.ImageData)} vs {Spread(raw.ImageData)}");
    }

    [Fact]
    public async Task ApplyParameters_BinningGainAndFrameRateReachDevice()
    {
        await _service.InitializeAsync();
        // Binning index 1 gives a 512 × 512 frame, and 25 fps shows up as an exposure time of 40,
        // which is 1000 / 25.
        Assert.True((await _service.ApplyParametersAsync(1, 2, 25m)).IsSuccess);
        var low = await SingleFrameAsync();
        Assert.True((await _service.ApplyParametersAsync(1, 7, 25m)).IsSuccess);
        var high = await SingleFrameAsync();

        Assert.Equal((512u, 512u, 40u), (high.Width, high.Height, high.ExposureTime));
        // Raising the gain setting from 2 to 7 must lift the mean pixel value by more than half.
        Assert.True(high.ImageData.Average(v => v) > low.ImageData.Average(v => v) * 1.5);
        Assert.False((await _service.ApplyParametersAsync(5, 2, 25m)).IsSuccess);  // the panel has no 6th binning
    }

    [Fact]
    public void SaveParameters_AreReadBack()
    {
        // The four values must round-trip unchanged through the detector's ConfigLoader.
        _service.SaveParameters(1, 4, 12.5m, 3);
        Assert.Equal((1, 4, 12.5m, 3), ConfigLoader.LoadSavedParameters());
    }

    [Fact]
    public async Task Acquisition_RefusedWhileDisconnected()
    {
        // A new service starts out Disconnected and refuses acquisition until it is initialized.
        Assert.Equal(DetectorStatus.Disconnected, _service.Status);
        Assert.False((await _service.StartAcquisitionAsync()).IsSuccess);

        await _service.InitializeAsync();
        // Disconnecting after a successful initialization must block acquisition again.
        await _service.DisconnectAsync();
        Assert.False(_service.IsConnected);
        Assert.False((await _service.AcquireSingleFrameAsync()).IsSuccess);
    }
}
