/*
 * Draws a radio scope panel (a live spectrum trace above a scrolling waterfall) with Direct3D 11
 * into a flip-model swap chain bound to a window handle, and draws Direct2D/DirectWrite overlays
 * onto the same back buffer. On each Render call, rows the history buffer holds but the GPU has
 * not yet received are uploaded into ring-buffer textures, in raw, midpoint-interpolated and
 * enhanced forms. The same pass updates a smoothed trace with peak hold, the list of rows visible
 * in the current frequency window, and a 16-vector constant block. It then draws either one legacy
 * full-panel pass or the layered energy, bloom and composite passes, adds text and marker
 * overlays, optionally copies the pixels out, and presents. Shaders compile from embedded HLSL
 * through a disk cache keyed by a hash. The layered path is created on first use and turned off
 * for the rest of the session if it ever throws. Objects passed through Keep are disposed in
 * reverse order of creation.
 */
using Vortice.Direct3D11; using Vortice.DXGI;
using System.IO; using System.IO.Compression; using System.Numerics; using System.Runtime.InteropServices; using System.Reflection; using Vortice.Mathematics;
using Dw = Vortice.DirectWrite.DWrite;
using FeatureLevel = Vortice.Direct3D.FeatureLevel;
using RectangleF = System.Drawing.RectangleF;
using Vortice.Direct2D1;
using DWriteFontStyle = Vortice.DirectWrite.FontStyle;
using DWriteTextAlignment = Vortice.DirectWrite.TextAlignment;
using DWriteTextFormat = Vortice.DirectWrite.IDWriteTextFormat;
using DWriteFontWeight = Vortice.DirectWrite.FontWeight;
using DWriteParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment;
using DWriteFontStretch = Vortice.DirectWrite.FontStretch;
using DWriteFactory = Vortice.DirectWrite.IDWriteFactory;
using DWriteFactoryType = Vortice.DirectWrite.FactoryType;
using D2DBitmap = Vortice.Direct2D1.ID2D1Bitmap1;
using D2DBitmapOptions = Vortice.Direct2D1.BitmapOptions;
using D2DBitmapProperties = Vortice.Direct2D1.BitmapProperties1;
using D2DBrushProperties = Vortice.Direct2D1.BrushProperties;
using D2DDebugLevel = Vortice.Direct2D1.DebugLevel;
using D2DDevice = Vortice.Direct2D1.ID2D1Device;
using D2DDeviceContextOptions = Vortice.Direct2D1.DeviceContextOptions;
using D2DFactory = Vortice.Direct2D1.ID2D1Factory1;
using D2DFactoryType = Vortice.Direct2D1.FactoryType;
using D2DRectangle = System.Drawing.Rectangle;
using D2DRoundedRectangle = Vortice.Direct2D1.RoundedRectangle;
using D2DSolidColorBrush = Vortice.Direct2D1.ID2D1SolidColorBrush;
using D3D = Vortice.Direct3D11; using DXGI = Vortice.DXGI;
using DeviceCreationFlags = Vortice.Direct3D11.DeviceCreationFlags;
using DriverType = Vortice.Direct3D.DriverType;
using Format = Vortice.DXGI.Format;
using PresentFlags = Vortice.DXGI.PresentFlags;
using PrimitiveTopology = Vortice.Direct3D.PrimitiveTopology;
using PixelFormat = Vortice.DCommon.PixelFormat;
using SharpGen.Runtime;
using SwapChainDescription1 = Vortice.DXGI.SwapChainDescription1;
using SwapChainFlags = Vortice.DXGI.SwapChainFlags;
using SwapChainFullscreenDescription = Vortice.DXGI.SwapChainFullscreenDescription;
using SwapEffect = Vortice.DXGI.SwapEffect;
using Texture2DDescription = Vortice.Direct3D11.Texture2DDescription;

namespace FT710Remote.Scope.Direct3D;

/// <summary>Renders the spectrum and waterfall from GPU-resident float history.</summary>
public sealed class ScopeD3DRenderer : IDisposable
{
    /// <summary>
    /// Every object passed through Keep lands here, and Dispose releases them in reverse order. The
    /// layered-path shaders, targets and buffers are not kept here; ReleaseLayered frees them
    /// instead.
    /// </summary>
    private readonly List<IDisposable> _resources = new();
    private ID3D11Device _device = null!;
    private ID3D11DeviceContext _context = null!;
    private IDXGISwapChain1 _swap = null!;
    private ID3D11RenderTargetView _target = null!;
    /// <summary>
    /// These have the same shape as the raw history ring but hold WaterfallEnhancer output. Render
    /// swaps their views into shader slots 0 and 8 whenever the enhanced waterfall setting is on.
    /// </summary>
    private ID3D11Texture2D _enhancedHistory = null!, _enhancedInterpolated = null!;
    private readonly WaterfallEnhancer _enhancer = new();
    private readonly WaterfallScrollClock _scrollClock = new();
    /// <summary>
    /// The audio strip stores 512 float columns per history slot. Beside it sits a one-texel-wide
    /// map holding the per-row Vector4 that PassbandAudioStrip.Build reports for that slot.
    /// </summary>
    private ID3D11Texture2D _audioStrip = null!, _audioStripMap = null!;
    private readonly PassbandAudioStrip _audioDetail = new();
    /// <summary>
    /// Its length of 512 matches the strip texture width, because each upload copies 512 floats
    /// (2048 bytes) into one slot row.
    /// </summary>
    private readonly float[] _audioStripRow = new float[512];
    /// <summary>
    /// This is a single-element array so that it can be pinned with fixed and uploaded as one
    /// 16-byte texel of the strip map.
    /// </summary>
    private readonly Vector4[] _audioStripMeta = new Vector4[1];
    private ID3D11ShaderResourceView _historyView = null!, _interpolatedView = null!, _enhancedHistoryView = null!, _enhancedInterpolatedView = null!;
    /// <summary>
    /// The enhanced output of the current row, plus a copy of the previous one, so that two
    /// consecutive enhanced rows can be blended at their midpoint.
    /// </summary>
    private readonly float[] _enhancedRow = new float[ScopeRenderSegments.MaximumBins], _previousEnhancedRow = new float[ScopeRenderSegments.MaximumBins];
    private ID3D11Texture2D _history = null!, _interpolatedHistory = null!, _metadata = null!, _spectrum = null!, _coverageFallback = null!;
    private ID3D11VertexShader _vertex = null!;
    private ID3D11PixelShader _pixel = null!;
    private ID3D11Buffer _constants = null!;
    /// <summary>
    /// Twelve shader-resource slots bound from register 0 for the legacy pass. Slots 4, 5 and 6
    /// stay null there. RenderLayered fills them with the trace, energy and bloom views.
    /// </summary>
    private ID3D11ShaderResourceView[] _views = null!;
    private ID3D11Texture2D _paletteLut = null!;
    private ID3D11ShaderResourceView _paletteLutView = null!;
    private ID3D11SamplerState _lutSampler = null!;
    /// <summary>
    /// Starts at -1 so that the first UploadPaletteLutIfChanged call uploads the lookup table
    /// whatever version the palette setting reports.
    /// </summary>
    private int _paletteLutVersion = -1;
    /// <summary>
    /// Scratch buffer for one history row. Once the upload loop ends it holds the newest row that
    /// copied successfully, and UpdateSolidAnchor and RenderLayered both read that row afterwards.
    /// </summary>
    private readonly float[] _row = new float[ScopeRenderSegments.MaximumBins];
    private readonly float[] _previousHistoryRow = new float[ScopeRenderSegments.MaximumBins], _interpolatedRow = new float[ScopeRenderSegments.MaximumBins];
    /// <summary>
    /// Together with the sequence below, this lets interpolation run only when a row directly
    /// follows the last uploaded one and passes WaterfallSampler.Compatible.
    /// </summary>
    private ScopeHistoryBuffer.Row _previousHistoryMetadata;
    private long _previousHistorySequence;
    /// <summary>
    /// Three RGBA-float texels per history slot: the bin range, then timestamp and percentiles,
    /// then P97, min, max and the interpolation flag.
    /// </summary>
    private readonly Vector4[] _rowMetadata = new Vector4[3];
    /// <summary>
    /// One entry per bin. X is the exponentially averaged level and Y is the falling peak hold.
    /// Both are uploaded to the R32G32 spectrum texture.
    /// </summary>
    private readonly Vector2[] _trace = new Vector2[ScopeRenderSegments.MaximumBins];
    private readonly float[] _coverageSamples = new float[ScopeRenderSegments.MaximumBins];
    private readonly ScopeCalibrationStatistics[] _coverageStatistics = new ScopeCalibrationStatistics[ScopeRenderSegments.MaximumBins];
    private readonly float[] _coverageFade = new float[ScopeRenderSegments.MaximumBins];
    private readonly Vector4[] _coverageUpload = new Vector4[ScopeRenderSegments.MaximumBins];
    /// <summary>
    /// Sixteen Vector4 values make 256 bytes, which is the size of the constant buffer created in
    /// the constructor. The whole array is uploaded every frame.
    /// </summary>
    private readonly Vector4[] _settings = new Vector4[16];
    /// <summary>Axis-strip height in device-independent pixels.</summary>
    internal const float AxisStripDip = 14f;
    /// <summary>
    /// Fraction of panel height where the spectrum ends and the waterfall begins. It falls back to
    /// 0.42 whenever the state offers no seam strictly between 0 and 1.
    /// </summary>
    private float _seam = 0.42f;

    /// <summary>
    /// The detached strip's top edge in pixels: following the spectrum/waterfall
    /// seam while that still leaves room, otherwise pinned flush at the bottom.
    /// </summary>
    private float AxisStripTop(ScopeRenderState state, float dpi)
    {
        // Angled axis hangs off the live spectrum/waterfall seam (under the
        // spectrum), so its cut tracks a dragged stack ratio. Never shrink the
        // spectrum: pin the strip flush while it still leaves room for the window.
        float strip = AxisStripDip * dpi;
        // Worked example: height 600 and dpi 1.5 give a 21-pixel strip and fit = 579. With a seam
        // of 0.42 the strip top is 252, well inside the range, so it follows the seam.
        float fit = Math.Max(0f, _height - strip);
        // When the axis does not hang at the seam, the strip sits flush at the bottom edge. The
        // clamp keeps a seam-following strip from running past the panel bottom.
        return state.ScaleAtSeam ? Math.Clamp(_seam * _height, 0f, fit) : _height - strip;
    }
    /// <summary>
    /// A single texel row listing, newest first, the history slots that overlap the displayed
    /// frequency window. Its live length travels in _settings[2].W.
    /// </summary>
    private ID3D11Texture2D _visibleRows = null!;
    /// <summary>
    /// Per-slot frequency placement kept on the CPU, so the visible-row list can be rebuilt without
    /// reading anything back from the GPU.
    /// </summary>
    private readonly long[] _mapLeftHz = new long[ScopeHistoryBuffer.RowCapacity], _mapSpanHz = new long[ScopeHistoryBuffer.RowCapacity];
    /// <summary>
    /// Row timestamps in seconds since _epoch, used to drop rows older than 90 seconds from the
    /// visible list.
    /// </summary>
    private readonly float[] _stamps = new float[ScopeHistoryBuffer.RowCapacity];
    private readonly Vector4[] _visible = new Vector4[ScopeHistoryBuffer.RowCapacity];
    private float _latestTime;
    /// <summary>
    /// Measured interval between successive history rows, clamped to 0.02–0.5 s. It scales
    /// peak-hold fall, the audio strip and the non-smooth scroll phase.
    /// </summary>
    private float _frameSeconds = 0.09f;
    /// <summary>
    /// Cache keys for the visible-row list. It is rebuilt when the newest sequence, the display
    /// window or the whole-second clock changes, so aged rows drop out at least once a second.
    /// </summary>
    private long _visibleSequence = -1; private ScopeFrequencyTransform _visibleWindow; private int _visibleCount; private int _visibleSecond = -1;
    /// <summary>
    /// All shader and easing times are float seconds since construction, which keeps the values
    /// small enough for float precision.
    /// </summary>
    private readonly DateTime _epoch = DateTime.UtcNow;
    /// <summary>
    /// The newest history sequence already uploaded. The next Render resumes from the row after it.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// The frequency window and bin range of the last uploaded row. A change to any of them
    /// restarts the trace, the peak hold and the layered spring.
    /// </summary>
    private ScopeFrequencyTransform _traceMap;
    private int _first, _last;
    private uint _width, _height;
    private ID2D1DeviceContext? _textContext;
    private D2DBitmap? _textTarget;
    private DWriteTextFormat? _textFormat;
    private D2DSolidColorBrush? _textBrush, _axisBrush;
    private D2DSolidColorBrush? _calloutLineBrush, _calloutPillBrush, _calloutTextBrush, _hoverTextBrush, _splitEdgeBrush, _rxTagBrush;
    private DWriteTextFormat? _calloutFormat;
    /// <summary>
    /// Passband edge pixels cached by Render so that the axis-strip draw can leave a gap over the
    /// passband.
    /// </summary>
    private float _calloutDpi = 1f, _passbandLeftPx, _passbandRightPx;
    private uint _calloutAccent;
    private DWriteTextFormat? _dxSpotFormat;
    /// <summary>
    /// Eleven entries indexed by strength 1..10. Index 0 is never filled.
    /// </summary>
    private readonly D2DSolidColorBrush?[] _dxSpotAccentBrushes = new D2DSolidColorBrush?[11], _dxSpotTextBrushes = new D2DSolidColorBrush?[11], _dxSpotPlateBrushes = new D2DSolidColorBrush?[11];
    private uint _dxSpotAccent = uint.MaxValue;
    /// <summary>
    /// -1 can never equal a clamped dpi (always at least 1), so the first check for a matching dpi
    /// fails. The DX-spot check also rebuilds while its format is null.
    /// </summary>
    private float _dxSpotDpi = -1;
    private float _textDpi = -1;
    private bool _textTsFont, _dxSpotTsFont;
    /// <summary>
    /// _layerReady is set once the layered shaders exist. _layerFailed latches after any layered
    /// error, and from then on Render never tries the layered path again.
    /// </summary>
    private bool _layerReady, _layerFailed;
    private ID3D11PixelShader? _layerEnergyShader, _layerBloomShader, _layerCompositeShader;
    private ID3D11Buffer? _layerConstants;
    private ID3D11SamplerState? _layerSampler;
    private ID3D11Texture2D? _layerTraceTexture;
    private ID3D11ShaderResourceView? _layerTraceView;
    /// <summary>
    /// Two of each so that a frame can read last frame's energy while writing the other texture.
    /// _layerPing records which texture holds the latest energy.
    /// </summary>
    private readonly ID3D11Texture2D?[] _layerEnergyTexture = new ID3D11Texture2D?[2], _layerBloomTexture = new ID3D11Texture2D?[2];
    private readonly ID3D11RenderTargetView?[] _layerEnergyTarget = new ID3D11RenderTargetView?[2], _layerBloomTarget = new ID3D11RenderTargetView?[2];
    private readonly ID3D11ShaderResourceView?[] _layerEnergyView = new ID3D11ShaderResourceView?[2], _layerBloomView = new ID3D11ShaderResourceView?[2];
    private int _layerPing;
    private uint _layerWidth, _layerHeight, _layerBloomWidth, _layerBloomHeight;
    /// <summary>
    /// Two rows of MaximumBins. The first row carries RX data (spring level, peak, solid level,
    /// spring velocity). The second carries TX live level and mountain wall and skirt.
    /// </summary>
    private readonly Vector4[] _layerTrace = new Vector4[ScopeRenderSegments.MaximumBins * 2];
    /// <summary>
    /// TX bins eased with a 0.06 s time constant while transmitting. They are cleared to zero
    /// whenever no usable TX frame is present.
    /// </summary>
    private readonly float[] _txLive = new float[ScopeRenderSegments.MaximumBins];
    private const float TxLiveSeconds = 0.06f;
    /// <summary>
    /// State of the per-bin damped spring that SpringStep advances toward the smoothed trace level.
    /// </summary>
    private readonly float[] _layerSpring = new float[ScopeRenderSegments.MaximumBins], _layerVelocity = new float[ScopeRenderSegments.MaximumBins];
    private readonly float[] _solidLive = new float[ScopeRenderSegments.MaximumBins];
    private const float SolidPeakContrast = 0.35f, SolidLiveSeconds = 0.21f, CalmSlowSeconds = 0.38f, CalmKneeSigmas = 0.8f;
    private const float CalmSignalLow = 2.5f, CalmSignalHigh = 5.5f;
    /// <summary>
    /// Median and sigma of the newest row. Sigma comes from the P20–P80 spread, with a floor of
    /// 1/255, and feeds the calm-grass weighting in RenderLayered.
    /// </summary>
    private float _calmMedian;
    private float _calmSigma = 1f / 255f;
    private const float LiveRiseSeconds = 0.2f, LiveFallSeconds = 0.24f, AnchorSeconds = 240f, AnchorSnap = 0.12f, AnchorScale = 0.30f, LiveFloorSeconds = 0.12f;
    private const float LiveSlowSeconds = 0.6f, LiveFastSeconds = 0.12f, LiveFloorSlowSeconds = 2f, FloorJitter = 0.008f, SignalLiftShare = 0.5f;
    private const float SignalLiftRiseSeconds = 0.1f, SignalLiftFallSeconds = 0.35f, SignalLiftAverageSeconds = 6f, SignalLiftQuietEnergy = 0.004f;
    private const float AnchorScaleMin = 0.12f, ScalePeakRoom = 1.3f, ScalePeakHoldSeconds = 12f, ScaleSettleSeconds = 3f;
    private const float AnchorCatchUpStep = 0.012f, AnchorCatchUpSeconds = 3f, LiveNoiseKnee = 1.5f, ScaleNoiseSpreads = 4f;
    /// <summary>
    /// Span-sample energies eased fast and slow; their relative difference becomes _signalLift.
    /// _peakHold is the decaying maximum signal that sizes _anchorSpan.
    /// </summary>
    private float _signalLift, _energyFast, _energySlow, _peakHold;
    private const float FloorScale = 0.15f, LiveDeviationPower = 1.25f;
    // Rolling live momentum on every row: the floor carries a settled x-axis
    // contour; each bin's noise and signal rides on top of it.
    private const float LiveMinSpread = 0.008f;
    /// <summary>
    /// Per-bin deviation from the row floor, glided on the slow or the fast weight depending on how
    /// large each new innovation is.
    /// </summary>
    private readonly float[] _liveDeviation = new float[ScopeRenderSegments.MaximumBins];
    /// <summary>
    /// Row floor and row spread as measured by UpdateSolidAnchor. Spread never goes below
    /// LiveMinSpread, so divisions by it stay finite.
    /// </summary>
    private float _rowFloor, _rowSpread = LiveMinSpread;
    private float _liveFloorLevel;
    // The solid anchor pair, exponentially eased.
    private float _anchorFloor, _anchorSpan;
    private float _anchorLastNow;
    private bool _anchorReady;
    private long _anchorSpanHz;
    /// <summary>
    /// 256 buckets holding the newest row's levels, clamped to 0..1 and truncated to 0..255, from
    /// which floor and signal quantiles are read.
    /// </summary>
    private readonly int[] _anchorHistogram = new int[256];
    private const float MountainSeconds = 0.1f;
    private const float MountainWallShare = 0.5f;
    /// <summary>
    /// Transmit mountain fade from 0 to 1 with a 0.1 s time constant. _txSolid reads it one frame
    /// late, because Render computes _txSolid before RenderLayered updates it.
    /// </summary>
    private float _mountainMix;
    private bool _txSolid;
    /// <summary>
    /// Nine Vector4 values make 144 bytes, the size of the layered constant buffer. Slots 0–6 come
    /// from ApplyEffectSettings, slot 1 is then replaced with TX telemetry, 7 with mode flags, and
    /// 8 with the TX frequency map.
    /// </summary>
    private readonly Vector4[] _layerSettings = new Vector4[9];
    private float _layerLastNow;
    private bool _layerSpringReset = true;
    private bool _layerActive;
    private ScopeFrequencyTransform _layerWindow;
    private const float FlashThreshold = 0.015f;
    private const float FlashGain = 9f;
    private const float FlashDecaySeconds = 0.3f;
    private const float FlashBaselineTau = 1.2f;
    /// <summary>
    /// Flash state: decaying envelope, slowly tracking level baseline, and time of the last update.
    /// A zero last-update time means the next call reseeds.
    /// </summary>
    private float _flashEnvelope, _flashBaseline, _flashLastNow;
    private const float CrashJump = 0.08f, CrashFractionStart = 0.45f, CrashFractionFull = 0.7f;
    private const float CrashCalmSeconds = 0.6f;
    private const float CrashPeakHoldOff = 0.3f;
    /// <summary>
    /// Highest crash fraction seen recently, decayed with a 0.6 s time constant. Above
    /// CrashPeakHoldOff it keeps the peak hold falling.
    /// </summary>
    private float _crashCalm;
    private float _txFill, _txDrive;
    private float _txBlank;
    private bool _tracedTransmitting;
    private const float TxBlankSeconds = 0.035f;
    private readonly float[] _mountainGrass = new float[ScopeRenderSegments.MaximumBins], _mountainGrassTarget = new float[ScopeRenderSegments.MaximumBins];
    /// <summary>
    /// Fixed seed, so the grass pattern follows the same pseudo-random sequence in every session.
    /// </summary>
    private readonly Random _mountainRandom = new(710);
    /// <summary>
    /// Reference to the last TX bins array. A new array object triggers a reseed of the grass
    /// targets.
    /// </summary>
    private object? _mountainFrame;
    private float _mountainRoll;
    private float _mountainWallLeft, _mountainWallRight;

    public long HistoryLookupUploads { get; private set; }
    public long PresentedFrames { get; private set; }
    public double UploadLatencyMs { get; private set; }
    /// <summary>Read-only capture of every rendered composite.</summary>
    public Action<int, int, byte[]>? PixelObserver { get; set; }

    /// <summary>
    /// Registers the object for disposal by Dispose and returns it, so creation and tracking fit in
    /// one expression.
    /// </summary>
    private T Keep<T>(T value) where T : IDisposable { _resources.Add(value); return value; }
    /// <summary>
    /// Full text of the exception that disabled the layered path, or null while that path has not
    /// failed.
    /// </summary>
    public string? LayeredError { get; private set; }

    /// <summary>Whether the (effective) spectrum colour follows the palette —
    /// these kinds recolour the spectrum, the waterfall and TX fill alike.</summary>
    internal static bool SolidFollowsPalette(SpectrumPaletteKind kind) => kind is
        SpectrumPaletteKind.ClassicRainbow or
        SpectrumPaletteKind.DarkRoom or
        SpectrumPaletteKind.RedNightVision or
        SpectrumPaletteKind.GreenNightVision or
        SpectrumPaletteKind.Blue or
        SpectrumPaletteKind.TxRed or
        SpectrumPaletteKind.InstrumentBlue;

    /// <summary>Live read of the effective spectrum mode: a user-forced
    /// strong-signal mode, or the transmit mountain while it is shown.</summary>
    private bool SolidNow => ScopeLayoutSetting.SolidSpectrum || _txSolid;

    /// <summary>
    /// Build order matters. The D3D device comes first, then a Direct2D device on the same DXGI
    /// device so text lands on the swap-chain buffer. Text formats and brushes follow, then the
    /// swap chain and its views, a black present, the shaders and the textures. Any failure
    /// disposes what was built and rethrows.
    /// </summary>
    public ScopeD3DRenderer(nint window, uint width, uint height)
    {
        try
        {
            // BgraSupport is required for Direct2D to share this device. Only feature level 11.0
            // is requested, and failure throws through CheckError.
            D3D.D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 }, out _device, out _, out _context).CheckError();
            Keep(_device); Keep(_context);
            using var dxgi = _device.QueryInterface<IDXGIDevice>();
            // The factories are only needed during creation and are disposed at the end of this
            // block. The D2D device and context they produced are kept.
            using var d2dFactory = D2D1.D2D1CreateFactory<D2DFactory>(D2DFactoryType.SingleThreaded, D2DDebugLevel.None);
            var device = Keep(d2dFactory.CreateDevice(dxgi));
            _textContext = Keep(device.CreateDeviceContext(D2DDeviceContextOptions.None));
            using var writeFactory = Dw.DWriteCreateFactory<DWriteFactory>(DWriteFactoryType.Shared);
            _textFormat = Keep(writeFactory.CreateTextFormat("Consolas", null, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal, 10f, "en-us"));
            _textBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(.45f, .58f, .62f, 1f)));
            _axisBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.025f, 0.040f, 0.045f, 1.0f)));
            // A transparent placeholder. The recorded accent of 0 matches it, and any other accent
            // makes EnsureCalloutResources replace this brush with an opaque one.
            _calloutLineBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0, 0, 0, 0)));
            _calloutAccent = 0;
            _calloutPillBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.020f, 0.030f, 0.045f, 0.72f)));
            _calloutTextBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.8f, 0.96f, 0.98f, 1f)));
            _hoverTextBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f)));
            _rxTagBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(.06f, .55f, .6f, .92f)));
            _splitEdgeBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(.98f, .26f, .2f, .85f)));
            _calloutFormat = Keep(writeFactory.CreateTextFormat("Consolas", null, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal, 10f, "en-us"));
            _calloutFormat.TextAlignment = DWriteTextAlignment.Center;
            _calloutFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            using var factory = DXGI.DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            // Two BGRA buffers with flip-discard presentation. BGRA matches the Direct2D bitmap
            // format, and zero sizes are raised to 1.
            _swap = Keep(factory.CreateSwapChainForHwnd(_device, window, new SwapChainDescription1
            {
                Width = Math.Max(1, width), Height = Math.Max(1, height), Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2, BufferUsage = DXGI.Usage.RenderTargetOutput, SampleDescription = new(1, 0),
                SwapEffect = SwapEffect.FlipDiscard
            }));
            // With no render target yet, this call always builds the back-buffer view and the
            // Direct2D bitmap. The later call at the end finds the same size and returns at once.
            Resize(width, height);
            // Presents black before the shaders compile, so the panel never shows stale content
            // while this constructor finishes.
            PresentClear();
            var legacy = LegacySource();
            _vertex = Keep(_device.CreateVertexShader(CompileCached(legacy, "VSMain", "ScopeShaders.hlsl", "vs_5_0").Span));
            _pixel = Keep(_device.CreatePixelShader(CompileCached(legacy, "PSMain", "ScopeShaders.hlsl", "ps_5_0").Span));
            // 256 bytes hold exactly the 16 Vector4 values of _settings.
            _constants = Keep(_device.CreateBuffer(new BufferDescription(256, BindFlags.ConstantBuffer), default(SubresourceData?)));
            // One texture row per history ring slot, StreamingHistoryTextureColumns R32 floats
            // wide, filled a row at a time by UpdateSubresource.
            _history = Texture(ScopeSpectrumSegment.StreamingHistoryTextureColumns, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32_Float);
            _interpolatedHistory = Texture(ScopeSpectrumSegment.StreamingHistoryTextureColumns, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32_Float);
            _audioStrip = Texture(512, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32_Float);
            _audioStripMap = Texture(1, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32G32B32A32_Float);
            _enhancedHistory = Texture(ScopeSpectrumSegment.StreamingHistoryTextureColumns, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32_Float);
            _enhancedInterpolated = Texture(ScopeSpectrumSegment.StreamingHistoryTextureColumns, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32_Float);
            _metadata = Texture(3, (uint)ScopeHistoryBuffer.RowCapacity, Format.R32G32B32A32_Float);
            // One texel row of MaximumBins R32G32 pairs, filled from _trace (level and peak hold).
            _spectrum = Texture((uint)ScopeRenderSegments.MaximumBins, 1, Format.R32G32_Float);
            _visibleRows = Texture((uint)ScopeHistoryBuffer.RowCapacity, 1, Format.R32G32B32A32_Float);
            _coverageFallback = Texture((uint)ScopeRenderSegments.MaximumBins, 1, Format.R32G32B32A32_Float);
            // 1024-by-2 RGBA float lookup table, sampled through the linear clamp sampler bound at
            // register 0 of the legacy pass.
            _paletteLut = Texture(1024, 2, Format.R32G32B32A32_Float);
            _paletteLutView = Keep(_device.CreateShaderResourceView(_paletteLut));
            _lutSampler = Keep(_device.CreateSamplerState(SamplerDescription.LinearClamp));
            // Slots 0–3 hold history, metadata, spectrum and visible rows; 7 the palette; 8
            // interpolated history; 9 coverage; 10–11 the audio strip and its map.
            _views = new ID3D11ShaderResourceView[12];
            _historyView = Keep(_device.CreateShaderResourceView(_history)); _views[0] = _historyView;
            _views[1] = Keep(_device.CreateShaderResourceView(_metadata));
            _views[2] = Keep(_device.CreateShaderResourceView(_spectrum));
            _views[3] = Keep(_device.CreateShaderResourceView(_visibleRows));
            _views[7] = _paletteLutView;
            _interpolatedView = Keep(_device.CreateShaderResourceView(_interpolatedHistory)); _views[8] = _interpolatedView;
            _views[9] = Keep(_device.CreateShaderResourceView(_coverageFallback));
            _views[10] = Keep(_device.CreateShaderResourceView(_audioStrip));
            _views[11] = Keep(_device.CreateShaderResourceView(_audioStripMap));
            // These views are not placed in _views here. Render picks them or the raw views for
            // slots 0 and 8 each frame.
            _enhancedHistoryView = Keep(_device.CreateShaderResourceView(_enhancedHistory));
            _enhancedInterpolatedView = Keep(_device.CreateShaderResourceView(_enhancedInterpolated));
            Resize(width, height);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Creates a single-mip, single-sample, default-usage texture usable only as a shader input,
    /// registered for disposal.
    /// </summary>
    private ID3D11Texture2D Texture(uint width, uint height, Format format) => Keep(_device.CreateTexture2D(new Texture2DDescription
    {
        Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = format,
        SampleDescription = new(1, 0), BindFlags = BindFlags.ShaderResource, Usage = ResourceUsage.Default
    }));

    /// <summary>
    /// Before DXGI will resize its buffers, every view of them has to go. So the Direct2D target is
    /// detached, the bitmap disposed, the render-target view unbound and released, and the context
    /// flushed. Then a fresh view and Direct2D bitmap wrap the new back buffer.
    /// </summary>
    public void Resize(uint width, uint height)
    {
        width = Math.Max(1, width); height = Math.Max(1, height);
        // No work when a target already exists at this size, which lets callers invoke Resize
        // freely.
        if (_target is not null && _width == width && _height == height) return;
        if (_textContext is not null) _textContext.Target = null;
        _textTarget?.Dispose(); _textTarget = null;
        _context.UnsetRenderTargets(); _target?.Dispose(); _target = null; _context.Flush();
        _swap.ResizeBuffers(2, width, height, Format.B8G8R8A8_UNorm, SwapChainFlags.None).CheckError();
        using var backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0);
        _target = _device.CreateRenderTargetView(backBuffer);
        using var surface = backBuffer.QueryInterface<IDXGISurface>();
        // The bitmap is created at 96 dpi, so one Direct2D unit is one pixel. For that reason
        // every overlay scales its own sizes by PixelsPerDip. CannotDraw marks it usable only as a
        // target.
        _textTarget = _textContext!.CreateBitmapFromDxgiSurface(surface,
            new D2DBitmapProperties(new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore), 96f, 96f, D2DBitmapOptions.Target | D2DBitmapOptions.CannotDraw));
        _textContext.Target = _textTarget;
        _width = width; _height = height;
    }

    /// <summary>Clears the back buffer and presents. Used before any history exists so the panel is black, not the XAML default background.</summary>
    public void PresentClear()
    {
        // Without a render target there is nothing to clear; this only happens before Resize has
        // ever run.
        if (_target is null) return;
        _context.OMSetRenderTargets(_target);
        _context.ClearRenderTargetView(_target, new Color4(0f, 0f, 0f, 1f));
        // Sync interval 1 makes the present wait for one vertical blank.
        _swap.Present(1).CheckError();
    }

    /// <summary>
    /// Subtracts in double before narrowing to float. Example: 14_074_000 − 14_000_000 gives 74000f
    /// exactly, whereas a float near 28 MHz can only step in 2 Hz units.
    /// </summary>
    internal static float RelativeHz(long absoluteHz, long displayLeftHz) => (float)((double)absoluteHz - displayLeftHz);

    /// <summary>
    /// Maps a frequency linearly onto 0..width. Example: left 14_000_000, span 100_000, width 1000
    /// puts 14_025_000 at 250. Off-window frequencies give values below 0 or above width. A
    /// non-positive span gives 0.
    /// </summary>
    internal static float FrequencyPixel(long absoluteHz, long displayLeftHz, long displaySpanHz, uint width)
        => displaySpanHz <= 0 ? 0f : (float)(((double)absoluteHz - displayLeftHz) / displaySpanHz * width);

    /// <summary>
    /// Packs slot index, row left edge relative to the display, and row span into one texel. W is
    /// unused and set to 0.
    /// </summary>
    internal static Vector4 BuildVisibleRow(int slot, long rowLeftHz, long rowSpanHz, long displayLeftHz)
        => new(slot, RelativeHz(rowLeftHz, displayLeftHz), rowSpanHz, 0);

    /// <summary>
    /// Pass order: upload new rows and advance the trace, refresh coverage and the visible-row
    /// list, fill _settings, draw the layered or legacy image, then the Direct2D overlays, the
    /// optional capture, and Present.
    /// </summary>
    public unsafe void Render(ScopeRenderState state, ScopeHistoryBuffer history)
    {
        long newest = history.Sequence;
        // Resumes after the last uploaded sequence but never earlier than the oldest row still in
        // the ring. Example: _sequence 100 and newest 103 process 101..103. After a long stall
        // only the newest RowCapacity rows are visited.
        for (long sequence = Math.Max(_sequence + 1, newest - ScopeHistoryBuffer.RowCapacity + 1); sequence <= newest; sequence++)
        {
            // A row the buffer cannot supply is skipped entirely. It uploads nothing, and the
            // interpolation predecessor is left unchanged.
            if (!history.CopyRow(sequence, _row, out var row)) { continue; }
            if (sequence == newest) UploadLatencyMs = Math.Max(0, (DateTime.UtcNow - row.Timestamp).TotalMilliseconds);
            // Sequences start at 1, so sequence 1 lands in slot 0 and sequence RowCapacity+1 wraps
            // back to slot 0.
            int slot = (int)((sequence - 1) % ScopeHistoryBuffer.RowCapacity);
            fixed (float* pixels = _row) _context.UpdateSubresource(_history, 0, new Box(0, slot, 0, ScopeSpectrumSegment.StreamingHistoryTextureColumns, slot + 1, 1), (IntPtr)pixels, (uint)ScopeSpectrumSegment.StreamingHistoryTextureColumns * 4u, 0);
            // Midpoint rows are produced only for a direct successor whose metadata
            // WaterfallSampler.Compatible accepts. Otherwise that slot's interpolated texels are
            // left as they were, and the metadata flag below records 0.
            bool interpolate = _previousHistorySequence == sequence - 1 && WaterfallSampler.Compatible(_previousHistoryMetadata, row);
            if (interpolate)
            {
                WaterfallSampler.InterpolateRows(_previousHistoryRow, _row, _interpolatedRow, 0.5f);
                fixed (float* interpolatedPixels = _interpolatedRow) _context.UpdateSubresource(_interpolatedHistory, 0, new Box(0, slot, 0, ScopeSpectrumSegment.StreamingHistoryTextureColumns, slot + 1, 1), (IntPtr)interpolatedPixels, (uint)ScopeSpectrumSegment.StreamingHistoryTextureColumns * 4u, 0);
            }
            var stats = row.Statistics;
            // The enhancer is given the row's P20, median and P80 along with its frequency
            // placement and bin range.
            _enhancer.Process(_row, row.LeftHz, row.SpanHz, row.FirstBin, row.LastBin, stats.P20, stats.Median, stats.P80, _enhancedRow);
            fixed (float* enhancedPixels = _enhancedRow) _context.UpdateSubresource(_enhancedHistory, 0, new Box(0, slot, 0, ScopeSpectrumSegment.StreamingHistoryTextureColumns, slot + 1, 1), (IntPtr)enhancedPixels, (uint)ScopeSpectrumSegment.StreamingHistoryTextureColumns * 4u, 0);
            if (interpolate)
            {
                WaterfallSampler.InterpolateRows(_previousEnhancedRow, _enhancedRow, _interpolatedRow, 0.5f);
                fixed (float* interpolatedPixels = _interpolatedRow) _context.UpdateSubresource(_enhancedInterpolated, 0, new Box(0, slot, 0, ScopeSpectrumSegment.StreamingHistoryTextureColumns, slot + 1, 1), (IntPtr)interpolatedPixels, (uint)ScopeSpectrumSegment.StreamingHistoryTextureColumns * 4u, 0);
            }
            // The enhanced copy is refreshed for every uploaded row, even when it was not
            // interpolated, so the next successor blends with this row.
            Array.Copy(_enhancedRow, _previousEnhancedRow, _enhancedRow.Length);
            _calmMedian = stats.Median;
            // For a normal distribution, P20 to P80 spans about 1.683 standard deviations.
            // Example: P20 0.10 and P80 0.2683 give sigma 0.1.
            _calmSigma = Math.Max(1f / 255f, (stats.P80 - stats.P20) / 1.683f);
            // Cleared for every row, so a slot stays marked as having no audio detail unless Build
            // succeeds for it.
            _audioStripMeta[0] = default;
            // Audio detail is built only for the newest row, while receiving, in a sideband-edge
            // (non-centred) mode, with a known passband and marker.
            if (ScopeLayoutSetting.AudioDetail && sequence == newest && !state.Transmitting && !state.CenteredPassband && state.PassbandWidthHz > 0 && state.MarkerHz > 0)
            {
                // Upper sideband starts at the marker and lower ends there, and the shift sign
                // flips for lower. Example: USB, marker 14_200_000, width 2400, shift 100 gives
                // 14_200_100 to 14_202_500.
                long vfoLow = (state.LowerSideband ? state.MarkerHz - state.PassbandWidthHz : state.MarkerHz) + (state.LowerSideband ? -state.ShiftHz : state.ShiftHz);
                if (_audioDetail.Build(_row, row.LeftHz, row.SpanHz, row.FirstBin, row.LastBin, stats.Median, Math.Max(1f / 255f, (stats.P80 - stats.P20) / 1.683f), state.MarkerHz, state.LowerSideband, vfoLow, vfoLow + state.PassbandWidthHz, _frameSeconds, _audioStripRow, out _audioStripMeta[0]))
                    fixed (float* pixels = _audioStripRow) _context.UpdateSubresource(_audioStrip, 0, new Box(0, slot, 0, 512, slot + 1, 1), (IntPtr)pixels, 512 * 4u, 0);
            }
            // The strip map texel is written for every row, so a zero texel overwrites whatever an
            // older row left in this slot.
            fixed (Vector4* metadata = _audioStripMeta) _context.UpdateSubresource(_audioStripMap, 0, new Box(0, slot, 0, 1, slot + 1, 1), (IntPtr)metadata, 16u, 0);
            _rowMetadata[0] = new(0, 0, row.FirstBin, row.LastBin);
            _rowMetadata[1] = new((float)(row.Timestamp - _epoch).TotalSeconds, stats.P20, stats.Median, stats.P80);
            // The W flag tells the shader whether this slot's interpolated texels were written for
            // this row.
            _rowMetadata[2] = new(stats.P97, stats.Minimum, stats.Maximum, interpolate ? 1f : 0f);
            _mapLeftHz[slot] = row.LeftHz; _mapSpanHz[slot] = row.SpanHz; _stamps[slot] = _rowMetadata[1].X;
            // The first row only seeds _latestTime. After that the interval is measured between
            // row timestamps. Example: rows 0.09 s apart keep _frameSeconds at 0.09.
            if (_latestTime > 0) _frameSeconds = Math.Clamp(_rowMetadata[1].X - _latestTime, .02f, .5f);
            _latestTime = _rowMetadata[1].X;
            _scrollClock.RowArrived((row.Timestamp - _epoch).TotalSeconds);
            fixed (Vector4* metadata = _rowMetadata) _context.UpdateSubresource(_metadata, 0, new Box(0, slot, 0, 3, slot + 1, 1), (IntPtr)metadata, 48u, 0);
            Array.Copy(_row, _previousHistoryRow, _row.Length);
            _previousHistoryMetadata = row;
            _previousHistorySequence = sequence;
            var traceMap = new ScopeFrequencyTransform(row.LeftHz, row.SpanHz);
            // A different window or bin range counts as a map change. The trace and peak restart
            // from the raw row, and the layered spring is flagged to restart at rest.
            bool traceMapChanged = _traceMap != traceMap || _first != row.FirstBin || _last != row.LastBin;
            _traceMap = traceMap; _first = row.FirstBin; _last = row.LastBin;
            if (traceMapChanged) _layerSpringReset = true;
            // An averaging setting of 1 gives alpha 1 (no smoothing). Setting 5 maps to 2 and
            // gives alpha 2/3, which is the usual EMA weight 2/(N+1).
            float averaging = 1f + (Math.Max(1, state.Averaging) - 1) * .25f;
            float alpha = 2 / (averaging + 1);
            bool crashing = false;
            if (!traceMapChanged && _last > _first)
            {
                // A crash is a broad jump above the smoothed trace, with the step threshold scaled
                // to the level window. Example: with 1000 bins, 550 surging gives fraction 0.55,
                // which maps to (0.55−0.45)/0.25 = 0.4.
                float crashJump = CrashJump * Math.Max(.1f, state.LevelHigh - state.LevelLow);
                int surging = 0;
                for (int bin = _first; bin <= _last; bin++) if (_row[bin] > _trace[bin].X + crashJump) surging++;
                float fraction = Math.Clamp((surging / (float)(_last - _first + 1) - CrashFractionStart) / (CrashFractionFull - CrashFractionStart), 0f, 1f);
                _crashCalm = Math.Max(_crashCalm, fraction);
                // While crashing, the peak hold below falls unconditionally instead of latching
                // the new high row, so the burst does not freeze in the peak line.
                crashing = fraction > 0 || _crashCalm > CrashPeakHoldOff;
            }
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            {
                ref var point = ref _trace[bin]; point.X = traceMapChanged ? _row[bin] : _trace[bin].X + (_row[bin] - _trace[bin].X) * alpha;
                // Peak hold, falling at a rate scaled to the level window.
                float holdFall = Math.Max(.18f, state.LevelHigh - state.LevelLow) * _frameSeconds / Math.Max(1, state.Peak);
                // Peak 0 disables the hold, so Y simply equals the current row.
                point.Y = traceMapChanged || state.Peak == 0 ? _row[bin]
                    : crashing ? _trace[bin].Y - holdFall : Math.Max(_row[bin], _trace[bin].Y - holdFall);
            }
        }
        // The trace is uploaded only when the newest sequence moved, which avoids a redundant copy
        // on frames with no new rows.
        if (newest != _sequence) fixed (Vector2* trace = _trace) _context.UpdateSubresource(_spectrum, 0, default, (IntPtr)trace, ScopeRenderSegments.MaximumBins * 8u, 0);
        _sequence = newest;
        var now = (float)(DateTime.UtcNow - _epoch).TotalSeconds;
        var window = new ScopeFrequencyTransform(state.DisplayLeftHz, state.DisplaySpanHz);
        // Fills one sample, statistics entry and fade weight per column for the newest data
        // covering the display window. This supplies a fallback where history rows have no
        // coverage.
        history.FillNewestCoverage(state.DisplayLeftHz, state.DisplaySpanHz, DateTime.UtcNow, _coverageSamples, _coverageStatistics, _coverageFade);
        for (int bin = 0; bin < _coverageUpload.Length; bin++)
        {
            float power = _coverageSamples[bin];
            // NaN marks a column with no data. It uploads as an all-zero texel, whose Z of 0 tells
            // the shader the column is absent.
            if (float.IsNaN(power)) { _coverageUpload[bin] = default; continue; }
            float fade = _coverageFade[bin];
            var display = ScopeDisplayTransform.Create(_coverageStatistics[bin], state.LevelDb, state.Contrast);
            // X holds faded power, Y holds the level/contrast-mapped value also scaled by fade,
            // and Z = 1 marks the texel present.
            _coverageUpload[bin] = new(power * fade, display.Apply(power) * fade, 1, 0);
        }
        fixed (Vector4* coverage = _coverageUpload) _context.UpdateSubresource(_coverageFallback, 0, default, (IntPtr)coverage, ScopeRenderSegments.MaximumBins * 16u, 0);
        if (_visibleSequence != newest || _visibleWindow != window || _visibleSecond != (int)now)
        {
            _visibleCount = 0;
            // Walks newest to oldest, so the list is ordered newest first. The loop never goes
            // below sequence 1.
            for (long sequence = newest; sequence > Math.Max(0, newest - ScopeHistoryBuffer.RowCapacity); sequence--)
            {
                int slot = (int)((sequence - 1) % ScopeHistoryBuffer.RowCapacity);
                long rowLeft = _mapLeftHz[slot], rowSpan = _mapSpanHz[slot];
                // Skips slots never written (span 0), rows older than 90 s, and rows lying wholly
                // left or right of the display window.
                if (rowSpan <= 0 || now - _stamps[slot] >= 90f || rowLeft + rowSpan <= state.DisplayLeftHz || rowLeft >= state.DisplayLeftHz + state.DisplaySpanHz) continue;
                _visible[_visibleCount++] = BuildVisibleRow(slot, rowLeft, rowSpan, state.DisplayLeftHz);
            }
            // The whole array is uploaded. Entries past _visibleCount may be left over from
            // earlier rebuilds, and the count in _settings[2].W bounds what is valid.
            fixed (Vector4* visible = _visible) _context.UpdateSubresource(_visibleRows, 0, default, (IntPtr)visible, (uint)ScopeHistoryBuffer.RowCapacity * 16u, 0);
            _visibleSequence = newest; _visibleWindow = window; _visibleSecond = (int)now; HistoryLookupUploads++;
        }
        // Passband low edge: centred modes straddle the marker, lower sideband sits below it,
        // upper above. The IF shift then moves the edge with its sign flipped for lower sideband.
        long passLow = state.CenteredPassband ? state.MarkerHz - state.PassbandWidthHz / 2 : state.LowerSideband ? state.MarkerHz - state.PassbandWidthHz : state.MarkerHz;
        passLow += state.LowerSideband ? -state.ShiftHz : state.ShiftHz;
        // X is 0 because every frequency sent to the shader is relative to the display's left
        // edge.
        _settings[0] = new Vector4(0, state.DisplaySpanHz, _width, _height);
        // Prefers the placement of the last uploaded row. Before any row arrives it uses the
        // source window and bins reported by the state.
        _settings[1] = _traceMap.SpanHz > 0 ? new Vector4(RelativeHz(_traceMap.LeftHz, state.DisplayLeftHz), _traceMap.SpanHz, _first, _last) : new(RelativeHz(state.SourceLeftHz, state.DisplayLeftHz), state.SourceSpanHz, state.FirstBin, state.LastBin);
        // Displayed scroll phase: one clock, rate-matched start/stop.
        float scrollOffset = _scrollClock.Offset(newest, (DateTime.UtcNow - _epoch).TotalSeconds);
        // With smooth motion the scroll clock supplies the phase. Otherwise the phase is the
        // fraction of a row interval elapsed since the latest row, clamped 0..1. Example: 0.045 s
        // into a 0.09 s interval gives 0.5.
        _settings[2] = new(state.LevelLow, state.LevelHigh, ScopeLayoutSetting.SmoothMotion ? scrollOffset : Math.Clamp((now - _latestTime) / _frameSeconds, 0, 1), _visibleCount);
        _settings[3] = new(RelativeHz(state.MarkerHz, state.DisplayLeftHz), RelativeHz(passLow, state.DisplayLeftHz), RelativeHz(passLow + state.PassbandWidthHz, state.DisplayLeftHz), state.Contrast);
        // Grid is 2 on the TS theme, 1 otherwise, and 0 when off. The shader's own axis flag is
        // set only when the axis does not hang at the seam. TS forces fill on and shadows off.
        _settings[4] = new(state.Grid ? (FT710Remote.Themes.ThemeManager.UsesTsScope ? 2 : 1) : 0, state.Axis && !state.ScaleAtSeam ? 1 : 0, FT710Remote.Themes.ThemeManager.UsesTsScope || state.Fill ? 1 : 0,
            FT710Remote.Themes.ThemeManager.UsesTsScope || !state.Shadows ? 0 : 1);
        // Speed settings 0..3 map to 0.5, 1, 2, 3, and anything higher to 4. W becomes 360 divided
        // by that, e.g. speed 2 gives 180.
        float roll = state.WaterfallSpeed switch { 0 => .5f, 1 => 1, 2 => 2, 3 => 3, _ => 4 };
        _settings[5] = new(now, state.Peak, state.PixelsPerDip, 360 / roll);
        _settings[6] = new(state.LevelDb + 15, 2, state.CwZero && !FT710Remote.Themes.ThemeManager.UsesTsScope ? 1 : 0,
            SpectrumPaletteSetting.Palette.ShaderId);
        float passbandLeftPx = FrequencyPixel(passLow, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float passbandRightPx = FrequencyPixel(passLow + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        UpdateFlashEnvelope(state, now);
        // X flags the night-sky backdrop, Y and Z are the passband pixels, and W is the lightning
        // envelope just updated.
        _settings[7] = new(ScopeBackgroundSetting.NightSky ? 1 : 0, passbandLeftPx, passbandRightPx, _flashEnvelope);
        _passbandLeftPx = passbandLeftPx; _passbandRightPx = passbandRightPx;
        // Trace render quality.
        var effects = ScopeTraceQualitySetting.Current;
        _settings[8] = new(effects.TraceAntiAlias ? 1 : 0, effects.CoreWidthPx, effects.ColourDither ? 1 : 0, (float)WaterfallSamplingSetting.Current);
        _settings[9] = BackdropConstant(SpectrumPaletteSetting.Palette);
        // Only a value strictly inside 0..1 is accepted. The shader then receives 0 whenever the
        // seam is the default 0.42.
        _seam = (state.SpectrumSeam is > 0 and < 1) ? state.SpectrumSeam : 0.42f;
        // Top clearance is converted from DIPs to pixels with a scale of at least 1. W encodes the
        // theme: 2 for Obsidian, 1 for the TS scope, 0 otherwise.
        _settings[10] = new(_seam == 0.42f ? 0 : _seam, Math.Max(0f, state.SpectrumTopClearance) * Math.Max(1f, state.PixelsPerDip),
            PassbandLayoutZ(), FT710Remote.Themes.ThemeManager.IsObsidian ? 2 : FT710Remote.Themes.ThemeManager.UsesTsScope ? 1 : 0);
        _settings[11] = SplitPassbandConstant(state);
        _settings[12] = new(PassbandStyleSetting.GlassOpacity, MatrixRainSetting.Shown ? 1 : 0, MatrixRainSetting.SpeedPercent / 100f, MatrixRainSetting.IntensityPercent / 100f);
        // Runs before _settings[13] is built, because that vector reads the anchor floor and span.
        UpdateSolidAnchor(state, now);
        // The mountain needs the mountain setting, a working layered path, and either active
        // transmit or a fade still above zero. A user-forced solid spectrum overrides it.
        _txSolid = !ScopeLayoutSetting.SolidSpectrum && ScopeLayoutSetting.TxMountain && state.Layered && !_layerFailed && (state.Transmitting || _mountainMix > 0);
        // Zero when not in solid mode. Otherwise it sends depth, a set flag, and the anchor floor
        // and top as the level range, or zeros until the anchor is ready.
        _settings[13] = !SolidNow ? default : new(ScopeLayoutSetting.SolidDepth, 1, _anchorReady ? _anchorFloor : 0, _anchorReady ? _anchorFloor + _anchorSpan : 0);
        var axisBackground = FrequencyScale.ThemeBackground();
        var axisBackdrop = axisBackground.Item1; var axisLeft = axisBackground.Item2; var axisRight = axisBackground.Item3;
        // Theme colour bytes are scaled to 0..1, and W is the strip top as a fraction of height. W
        // = −1 tells the shader there is no strip.
        _settings[14] = state.Axis ? new(axisBackdrop / 255f, axisLeft / 255f, axisRight / 255f,
                AxisStripTop(state, Math.Max(1f, state.PixelsPerDip)) / Math.Max(1, _height))
            : new(0, 0, 0, -1);
        bool enhanced = ScopeLayoutSetting.EnhancedWaterfall;
        _views[0] = enhanced ? _enhancedHistoryView : _historyView;
        _views[8] = enhanced ? _enhancedInterpolatedView : _interpolatedView;
        _settings[15] = new(ScopeLayoutSetting.SoftWaterfall ? 1 : 0, enhanced ? 1 : 0, ScopeLayoutSetting.FineNoise ? 1 : 0, ScopeLayoutSetting.AudioDetail ? 1 : 0);
        // A row pitch of 0 uploads the whole 256-byte block.
        fixed (Vector4* constants = _settings) _context.UpdateSubresource(_constants, 0, default, (IntPtr)constants, 0, 0);
        UploadPaletteLutIfChanged();
        // Any exception from the layered passes is recorded and latches _layerFailed. This frame
        // then falls through to the legacy draw, so the panel is never left blank.
        bool layered = state.Layered && !_layerFailed && EnsureLayered();
        if (layered) { try { RenderLayered(state, now); } catch (Exception error) { LayeredError = error.ToString(); _layerFailed = true; layered = false; System.Diagnostics.Trace.WriteLine($"Layered renderer disabled: {LayeredError}"); } }
        if (!layered)
        {
            _layerActive = false;
            // Clears the shader-resource slots the layered passes bound earlier, so their textures
            // are not still attached when the legacy pass binds its own set.
            if (_layerReady) _context.PSUnsetShaderResources(0, 9);
            _context.OMSetRenderTargets(_target);
            _context.OMSetBlendState(null);
            _context.OMSetDepthStencilState(null, 0);
            _context.RSSetState(null);
            _context.RSSetViewport(new Viewport(_width, _height));
            // One three-vertex draw covers the pass. No vertex or index buffer is bound in this
            // method.
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _context.VSSetShader(_vertex);
            _context.PSSetShader(_pixel);
            _context.PSSetConstantBuffer(0, _constants);
            _context.PSSetSampler(0, _lutSampler);
            _context.PSSetShaderResources(0, _views);
            _context.Draw(3, 0);
        }
        // The capture includes the axis as actually composited, so the axis-strip draw joins this bracket before the Present below.
        if (state.Axis && _textContext is not null && _textTarget is not null && _textFormat is not null && _textBrush is not null && _axisBrush is not null)
        {
            float dpi = Math.Max(1f, state.PixelsPerDip);
            // The format is rebuilt when the dpi or the TS theme changes. TS uses Arial and other
            // themes use Consolas, at 10 points times dpi, because the Direct2D target works in
            // pixels.
            if (_textDpi != dpi || _textTsFont != FT710Remote.Themes.ThemeManager.UsesTsScope)
            {
                _resources.Remove(_textFormat!); _textFormat!.Dispose();
                using var textFactory = Dw.DWriteCreateFactory<DWriteFactory>(DWriteFactoryType.Shared);
                _textFormat = Keep(textFactory.CreateTextFormat(FT710Remote.Themes.ThemeManager.UsesTsScope ? "Arial" : "Consolas", null, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal, 10f * dpi, "en-us")); _textFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                _textDpi = dpi; _textTsFont = FT710Remote.Themes.ThemeManager.UsesTsScope;
            }
            _textContext.BeginDraw();
            var background = FrequencyScale.ThemeBackground();
            _axisBrush!.Color = new Color4(background.Item1 / 255f, background.Item2 / 255f, background.Item3 / 255f, 1f);
            float axis = AxisStripTop(state, dpi);
            float bandLeft = Math.Clamp(_passbandLeftPx, 0f, _width);
            float bandRight = Math.Clamp(_passbandRightPx, 0f, _width);
            // With a passband on screen the strip is filled left and right of it, leaving a
            // see-through gap. Example: width 1000 and a band at 400..430 fill 0..400 and
            // 430..1000.
            if (bandRight > bandLeft)
            {
                // Leave the passband gap unfilled so the waterfall shows through it.
                if (bandLeft > 0) _textContext.FillRectangle(new Rect(0, axis, bandLeft, AxisStripDip * dpi), _axisBrush!);
                if (bandRight < _width) _textContext.FillRectangle(new Rect(bandRight, axis, _width - bandRight, AxisStripDip * dpi), _axisBrush!);
            }
            else _textContext.FillRectangle(new Rect(0, axis, _width, AxisStripDip * dpi), _axisBrush!);
            // Ticks are requested roughly 85 DIPs apart. Each label box is 65 DIPs wide, placed 29
            // DIPs left of its tick fraction, and clamped to stay inside the panel.
            foreach (var tick in FrequencyScale.Ticks(state.DisplayLeftHz, state.DisplaySpanHz, _width, 85 * dpi))
            {
                float left = (float)tick.Item1 * _width - 29 * dpi, x = Math.Clamp(left, 0, Math.Max(0, _width - 65 * dpi));
                _textContext.DrawText(tick.Item2, _textFormat!, new Rect(x, axis, 65 * dpi, AxisStripDip * dpi), _textBrush!);
            }
            // CheckError throws if the batch failed. That exception leaves Render before Present.
            _textContext.EndDraw().CheckError();
        }
        // Each overlay opens and closes its own Direct2D batch. Their order sets the stacking:
        // split tags, tuned callout, DX spots, then the hover readout on top.
        if (state.SplitTxHz > 0 && state.DisplaySpanHz > 0)
        {
            DrawSplitTxPassband(state);
        }
        if (state.TunedCallout)
            DrawTunedFrequencyCallout(state);
        // Suppressed while keying, except on the TS scope theme.
        if (state.DxSpotOverlays is { Count: > 0 } && (!state.Transmitting || FT710Remote.Themes.ThemeManager.UsesTsScope))
        {
            DrawDxSpotOverlays(state);
        }
        if (state.HoverFrequencyHz is { } hoverHz)
            DrawHoverFrequencyReadout(state, hoverHz);
        // Captured after every overlay but before Present, so observers see exactly what is shown.
        PixelObserver?.Invoke((int)_width, (int)_height, ReadPixels());
        _swap.Present(1).CheckError(); PresentedFrames++;
    }

    /// <summary>The backdrop colour as the palette shader's alpha-1 RGB.</summary>
    internal static Vector4 BackdropConstant(SpectrumPalette palette)
    {
        // A palette with no backdrop yields an all-zero vector. Alpha 0 is what distinguishes that
        // from any real colour. Example: (255, 128, 0) gives (1, 0.502, 0, 1).
        var backdrop = palette.Backdrop;
        return backdrop is { } colour
            ? new Vector4(colour.R / 255f, colour.G / 255f, colour.B / 255f, 1f)
            : Vector4.Zero;
    }

    /// <summary>
    /// Recreates the callout format only on a dpi change, and the line brush only on an accent
    /// change. The accent is read as 0xAARRGGBB, its alpha ignored, and 0.9 used instead. Example:
    /// 0xFF33CC99 gives RGB 0.2, 0.8, 0.6.
    /// </summary>
    private void EnsureCalloutResources(float dpi, uint accent)
    {
        if (_calloutDpi != dpi)
        {
            _resources.Remove(_calloutFormat!); _calloutFormat!.Dispose();
            using var textFactory = Dw.DWriteCreateFactory<DWriteFactory>(DWriteFactoryType.Shared);
            _calloutFormat = Keep(textFactory.CreateTextFormat("Consolas", null, DWriteFontWeight.Normal, DWriteFontStyle.Normal,
                DWriteFontStretch.Normal, 10f * dpi, "en-us"));
            _calloutFormat.TextAlignment = DWriteTextAlignment.Center;
            _calloutFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _calloutDpi = dpi;
        }
        if (accent != _calloutAccent)
        {
            _resources.Remove(_calloutLineBrush!); _calloutLineBrush!.Dispose();
            _calloutLineBrush = Keep(_textContext!.CreateSolidColorBrush(new Color4(
                ((accent >> 16) & 0xFF) / 255f, ((accent >> 8) & 0xFF) / 255f, (accent & 0xFF) / 255f, .9f)));
            _calloutAccent = accent;
        }
    }

    /// <summary>
    /// Nothing is drawn without a marker or span, with the marker off screen, or when the layout
    /// helper returns null.
    /// </summary>
    private void DrawTunedFrequencyCallout(ScopeRenderState state)
    {
        if (state.MarkerHz <= 0 || state.DisplaySpanHz <= 0)
            return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        EnsureCalloutResources(dpi, state.CalloutAccentArgb);
        float markerX = FrequencyPixel(state.MarkerHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        if (markerX < 0f || markerX > _width)
            return;
        string text = TunedFrequencyCallout.FormatText(state.MarkerHz);
        float seamY = _height * _seam;
        // Only upper-sideband-style modes (neither centred nor lower) mark the passband edge
        // rather than its centre.
        bool bandEdgeMarker = !state.CenteredPassband && !state.LowerSideband;
        var layout = TunedFrequencyCallout.Layout(true, _width, seamY, markerX, markerX,
            TunedFrequencyCallout.EstimateTextWidth(text, dpi), dpi, bandEdgeMarker);
        if (layout is not { } callout)
            return;
        _textContext!.BeginDraw();
        // At least one pixel wide, growing with dpi. The pill outline uses three quarters of it.
        float stroke = Math.Max(1f, dpi);
        _textContext.DrawLine(new Vector2(callout.LeaderStartX, callout.CenterY), new Vector2(callout.LeaderEndX, callout.CenterY), _calloutLineBrush!, stroke);
        var rounded = new D2DRoundedRectangle(new RectangleF(callout.TextLeft, callout.TextTop, callout.TextWidth, callout.TextHeight), 3f * dpi, 3f * dpi);
        _textContext.FillRoundedRectangle(rounded, _calloutPillBrush!);
        _textContext.DrawRoundedRectangle(rounded, _calloutLineBrush!, stroke * .75f);
        _textContext.DrawText(text, _calloutFormat!, new Rect(callout.TextLeft, callout.TextTop, callout.TextWidth, callout.TextHeight), _calloutTextBrush!);
        _textContext.EndDraw().CheckError();
    }

    private void DrawHoverFrequencyReadout(ScopeRenderState state, long hz)
    {
        // An empty formatted string means no readout is drawn at all.
        string text = TunedFrequencyCallout.FormatDigits(hz);
        if (text.Length == 0)
            return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        // Hover coordinates arrive in DIPs and are scaled to pixels before the layout clamps the
        // pill inside the panel.
        var layout = ScopeHoverReadout.Layout(true, state.HoverX * dpi, state.HoverY * dpi, _width, _height,
            ScopeHoverReadout.EstimateTextWidth(text, dpi), dpi);
        if (layout is not { } pill)
            return;
        // Called here as well so the hover pill has its format and brushes even when the tuned
        // callout is off.
        EnsureCalloutResources(dpi, state.CalloutAccentArgb);
        var rounded = new D2DRoundedRectangle(new RectangleF(pill.Left, pill.Top, pill.Width, pill.Height), 3f * dpi, 3f * dpi);
        _textContext!.BeginDraw();
        _textContext.FillRoundedRectangle(rounded, _calloutPillBrush!);
        _textContext.DrawRoundedRectangle(rounded, _calloutLineBrush!, Math.Max(1f, dpi) * .75f);
        _textContext.DrawText(text, _calloutFormat!, new Rect(pill.Left, pill.Top, pill.Width, pill.Height), _hoverTextBrush!);
        _textContext.EndDraw().CheckError();
    }

    /// <summary>
    /// The text format depends on dpi and the TS font choice. The three brush sets (strength 1..10)
    /// depend on the accent. Example at strength 5: accent alpha 0.38, text alpha 0.5, plate alpha
    /// 0.41.
    /// </summary>
    private void EnsureDxSpotResources(uint accent, float dpi)
    {
        bool tsText = FT710Remote.Themes.ThemeManager.UsesTsScope;
        if (_dxSpotFormat is null || _dxSpotDpi != dpi || _dxSpotTsFont != tsText)
        {
            if (_dxSpotFormat is not null)
            {
                _resources.Remove(_dxSpotFormat!);
                _dxSpotFormat!.Dispose();
            }
            using var textFactory = Dw.DWriteCreateFactory<DWriteFactory>(DWriteFactoryType.Shared);
            _dxSpotTsFont = tsText;
            _dxSpotFormat = Keep(textFactory.CreateTextFormat(tsText ? "Arial" : "Segoe UI", null, DWriteFontWeight.SemiBold, DWriteFontStyle.Normal, DWriteFontStretch.Normal, 8f * dpi, "en-us"));
            _dxSpotFormat.TextAlignment = DWriteTextAlignment.Center;
            _dxSpotFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _dxSpotDpi = dpi;
        }
        // Reuses the brushes only if the accent matches and the full set was built.
        if (_dxSpotAccent == accent && _dxSpotAccentBrushes[10] is not null)
            return;
        // All three sets are disposed and unregistered before rebuilding, so no stale brush stays
        // in _resources.
        foreach (var brushes in new[] { _dxSpotAccentBrushes, _dxSpotTextBrushes, _dxSpotPlateBrushes })
        {
            for (int index = 0; index < brushes.Length; index++)
            {
                if (brushes[index] is { } old)
                {
                    _resources.Remove(old);
                    old.Dispose();
                }
                brushes[index] = null;
            }
        }
        float r = ((accent >> 16) & 0xFF) / 255f, g = ((accent >> 8) & 0xFF) / 255f, b = (accent & 0xFF) / 255f;
        for (int strength = 1; strength <= 10; strength++)
        {
            float step = strength / 10f;
            _dxSpotAccentBrushes[strength] = Keep(_textContext!.CreateSolidColorBrush(new Color4(r, g, b, .76f * step)));
            _dxSpotTextBrushes[strength] = Keep(_textContext.CreateSolidColorBrush(new Color4(.90f, .95f, .97f, step)));
            _dxSpotPlateBrushes[strength] = Keep(_textContext.CreateSolidColorBrush(new Color4(.02f, .03f, .045f, .82f * step)));
        }
        _dxSpotAccent = accent;
    }

    /// <summary>
    /// Draws a red TX tag over the split transmit frequency and a teal RX tag over the receive
    /// marker. It skips everything when the TX passband lies wholly off screen.
    /// </summary>
    private void DrawSplitTxPassband(ScopeRenderState state)
    {
        long low = state.CenteredPassband ? state.SplitTxHz - state.PassbandWidthHz / 2 : state.LowerSideband ? state.SplitTxHz - state.PassbandWidthHz : state.SplitTxHz;
        float x0 = FrequencyPixel(low, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float x1 = FrequencyPixel(low + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txMarkerX = FrequencyPixel(state.SplitTxHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        if (x1 < 0f || x0 > _width) return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        _textContext!.BeginDraw();
        float w = 22f * dpi, h = 13f * dpi;
        // The tag is centred on the TX frequency but clamped so its 22-DIP width stays inside the
        // panel.
        float tagLeft = Math.Clamp(txMarkerX - w / 2, 0f, Math.Max(0, _width - w));
        _textContext.FillRectangle(new Rect(tagLeft, 2 * dpi, w, h), _splitEdgeBrush!);
        _textContext.DrawText("TX", _textFormat!, new Rect(tagLeft + 4 * dpi, 1 * dpi, w, h), _calloutTextBrush!);
        float markerX = FrequencyPixel(state.MarkerHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        if (markerX >= 0f && markerX <= _width)
        {
            // The RX tag drops below the TX tag when the two would overlap.
            float rxTagLeft = Math.Clamp(markerX - w / 2, 0f, Math.Max(0, _width - w));
            // Example at dpi 1: a TX tag at 100 and an RX tag at 110 differ by 10, which is less
            // than 24, so the RX tag moves to top 17 below the TX tag.
            float rxTagTop = Math.Abs(rxTagLeft - tagLeft) < w + 2 * dpi ? 2 * dpi + h + 2 * dpi : 2 * dpi;
            _textContext.FillRectangle(new Rect(rxTagLeft, rxTagTop, w, h), _rxTagBrush!);
            _textContext.DrawText("RX", _textFormat!, new Rect(rxTagLeft + 4 * dpi, rxTagTop - 1 * dpi, w, h), _calloutTextBrush!);
        }
        _textContext.EndDraw().CheckError();
    }

    /// <summary>The layered waterfall's layout class in shader terms (.z):
    /// 0 for the plain terminal style, 4 for ice glass, 2 for any other style
    /// or the Obsidian theme.</summary>
    private static float PassbandLayoutZ()
    {
        bool glassTrace = PassbandStyleSetting.Style == PassbandStyle.IceGlass;
        // When both the Obsidian theme and ice glass apply, ice glass wins with 4. Terminal gives
        // 0 only outside Obsidian.
        return FT710Remote.Themes.ThemeManager.IsObsidian || PassbandStyleSetting.Style != PassbandStyle.Terminal ? glassTrace ? 4 : 2 : 0;
    }

    /// <summary>Packs the split TX passband into a shader constant: left and right
    /// edge pixels (at least 2 px apart), the TX frequency pixel, and w = 1 when present.</summary>
    private Vector4 SplitPassbandConstant(ScopeRenderState state)
    {
        // The zero vector, whose W is 0, tells the shader there is no split passband.
        if (state.SplitTxHz <= 0 || state.DisplaySpanHz <= 0 || state.PassbandWidthHz <= 0) return default;
        long low = state.CenteredPassband ? state.SplitTxHz - state.PassbandWidthHz / 2
            : state.LowerSideband ? state.SplitTxHz - state.PassbandWidthHz : state.SplitTxHz;
        float x0 = FrequencyPixel(low, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float x1 = FrequencyPixel(low + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txMarkerX = FrequencyPixel(state.SplitTxHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        // Example: edges at 100.4 and 101 are widened about their centre 100.7 to 99.7..101.7.
        if (x1 - x0 < 2) { float centre = (x0 + x1) / 2; x0 = centre - 1; x1 = centre + 1; }
        return new Vector4(x0, x1, txMarkerX, 1);
    }

    /// <summary>
    /// Two passes inside one Direct2D batch. All marker lines are drawn first, then all plates and
    /// labels, so every label sits above every line.
    /// </summary>
    private void DrawDxSpotOverlays(ScopeRenderState state)
    {
        float dpi = Math.Max(1f, state.PixelsPerDip);
        EnsureDxSpotResources(state.DxSpotAccentArgb, dpi);
        _textContext!.BeginDraw();
        foreach (var spot in state.DxSpotOverlays!)
        {
            // Opacity 0..1 becomes a brush index of 1..10. Example: 0.34 rounds to 3.
            int strength = Math.Clamp((int)Math.Round(spot.Opacity * 10), 1, 10);
            // Spot geometry arrives in DIPs and is scaled to pixels here.
            float frequencyX = (float)spot.FrequencyX * dpi;
            float top = (float)spot.Top * dpi; float height = (float)spot.Height * dpi;
            const int markerSubdivisions = 16;
            // Bottom stops just above the seam.
            float markerBottom = _height * _seam * 0.95f;
            float markerTop = top + height;
            for (int index = 0; index < markerSubdivisions; index++)
            {
                float start = index / (float)markerSubdivisions;
                float end = (index + 1) / (float)markerSubdivisions;
                // Each of the 16 segments takes MarkerOpacity at its midpoint times strength,
                // rounded to a brush index. A segment whose index rounds to 0 is skipped.
                int alpha = (int)MathF.Round(strength * (float)DxScopeOverlayLayout.MarkerOpacity((start + end) / 2));
                if (alpha != 0) _textContext.DrawLine(new Vector2(frequencyX, markerTop + (markerBottom - markerTop) * start), new Vector2(frequencyX, markerTop + (markerBottom - markerTop) * end), _dxSpotAccentBrushes[alpha]!, Math.Max(1, dpi));
            }
        }
        foreach (var spot in state.DxSpotOverlays!)
        {
            int strength = Math.Clamp((int)Math.Round(spot.Opacity * 10), 1, 10);
            var accent = _dxSpotAccentBrushes[strength]!; var text = _dxSpotTextBrushes[strength]!; var plate = _dxSpotPlateBrushes[strength]!;
            float left = (float)spot.Left * dpi, top = (float)spot.Top * dpi, width = (float)spot.Width * dpi, height = (float)spot.Height * dpi;
            var rounded = new D2DRoundedRectangle(new RectangleF(left, top, width, height), 2 * dpi, 2 * dpi);
            _textContext.FillRoundedRectangle(rounded, plate); _textContext.DrawRoundedRectangle(rounded, accent, Math.Max(.7f, dpi * .75f));
            _textContext.DrawText(spot.Spot.DxCall, _dxSpotFormat!, new Rect(left, top, width, height), text);
        }
        _textContext.EndDraw().CheckError();
    }

    private static string LegacySource()
    {
        // Reads the embedded shader source. A missing resource throws when the reader is built.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FT710Remote.Scope.Direct3D.ScopeShaders.hlsl")!;
        return new StreamReader(stream).ReadToEnd();
    }
    private static string LayeredSource()
    {
        using var extra = Assembly.GetExecutingAssembly().GetManifestResourceStream("FT710Remote.Scope.Direct3D.ScopeLayeredShaders.hlsl")!;
        // The layered entry points compile with the legacy source prepended, so both sets share
        // one compilation unit and one hash.
        return LegacySource() + "\n" + new StreamReader(extra).ReadToEnd();
    }

    /// <summary>Compiles (or loads from the disk cache) the five scope shaders on a
    /// worker thread in parallel, so the first frames find them ready. A slow
    /// warm-up is logged.</summary>
    internal static void WarmShaderCache() => Task.Run(() =>
    {
        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string legacy = LegacySource(), layered = LayeredSource();
            // Uses the same source, entry and profile combinations as the real paths, so later
            // requests find the same cache keys. Each failed job is swallowed.
            Parallel.ForEach(new[] { (legacy, "PSMain", "ScopeShaders.hlsl", "ps_5_0"), (layered, "PSComposite", "ScopeLayeredShaders.hlsl", "ps_5_0"),
                (layered, "PSEnergy", "ScopeLayeredShaders.hlsl", "ps_5_0"), (layered, "PSBloom", "ScopeLayeredShaders.hlsl", "ps_5_0"),
                (legacy, "VSMain", "ScopeShaders.hlsl", "vs_5_0") }, job =>
            { try { CompileCached(job.Item1, job.Item2, job.Item3, job.Item4); } catch { } });
            // Only warm-ups longer than a second are logged.
            if (stopwatch.ElapsedMilliseconds > 1000)
                ScopeGpuLog.Write($"Shader warm-up: compiled in {stopwatch.ElapsedMilliseconds} ms (new shader version)");
        }
        catch { /* compile failures surface on the real path, never here */ }
    });

    /// <summary>Shader bytecode is cached on disk, keyed by the SHA-256 of
    /// profile+entry+source; each entry is compiled or loaded once per process.
    /// No cache, an unreadable cache, or an unwritable one falls back to a
    /// transient compile.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<ReadOnlyMemory<byte>>> _compiles = new();
    private static ReadOnlyMemory<byte> CompileCached(string source, string entry, string name, string profile)
    {
        // The key combines entry with the full hash. The file name below uses only the first 16
        // hex characters of the hash.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(profile + "|" + entry + "|" + source)));
        return _compiles.GetOrAdd(entry + "-" + hash,
            _ => new Lazy<ReadOnlyMemory<byte>>(() => CompileOrLoad(source, entry, name, profile, hash), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// Loads bytecode from the per-user cache folder if a non-empty file exists. Otherwise it
    /// compiles, and tries to save. Any file error disables saving but never stops the compile, and
    /// compile errors themselves propagate.
    /// </summary>
    private static ReadOnlyMemory<byte> CompileOrLoad(string source, string entry, string name, string profile, string hash)
    {
        string? cachePath = null;
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "ShaderCache");
            cachePath = Path.Combine(folder, entry + "-" + hash[..16] + ".cso");
            if (File.Exists(cachePath)) { byte[] cso = File.ReadAllBytes(cachePath); if (cso.Length > 0) return cso; }
            Directory.CreateDirectory(folder);
        }
        catch { cachePath = null; }
        var compiled = Vortice.D3DCompiler.Compiler.Compile(source, entry, name, profile);
        if (cachePath is not null) { try { File.WriteAllBytes(cachePath, compiled.ToArray()); } catch { } }
        return compiled;
    }

    /// <summary>Lazy: the layered-effect shaders are created on the first layered frame. A compile or device failure falls back to the legacy renderer for the session.</summary>
    private bool EnsureLayered()
    {
        if (_layerReady) return true;
        try
        {
            string layered = LayeredSource();
            // These objects are not passed to Keep. ReleaseLayered disposes them, including after
            // a partial failure below.
            _layerEnergyShader = _device.CreatePixelShader(CompileCached(layered, "PSEnergy", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            _layerBloomShader = _device.CreatePixelShader(CompileCached(layered, "PSBloom", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            _layerCompositeShader = _device.CreatePixelShader(CompileCached(layered, "PSComposite", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            // 144 bytes hold exactly the nine Vector4 values of _layerSettings.
            _layerConstants = _device.CreateBuffer(new BufferDescription(144, BindFlags.ConstantBuffer), default(SubresourceData?));
            _layerSampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);
            _layerTraceTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = ScopeRenderSegments.MaximumBins, Height = 2, MipLevels = 1, ArraySize = 1,
                Format = Format.R32G32B32A32_Float, SampleDescription = new(1, 0),
                BindFlags = BindFlags.ShaderResource, Usage = ResourceUsage.Default
            });
            _layerTraceView = _device.CreateShaderResourceView(_layerTraceTexture);
            // A fresh layered start takes the spring from rest and uses the 1/60 s default step on
            // its first frame.
            _layerSpringReset = true; _layerLastNow = 0;
            _layerReady = true;
            return true;
        }
        catch (Exception error)
        {
            LayeredError = error.ToString(); _layerFailed = true;
            System.Diagnostics.Trace.WriteLine($"Layered renderer unavailable: {LayeredError}");
            ReleaseLayered();
            return false;
        }
    }

    /// <summary>
    /// The energy target covers the spectrum region (full width times seam height), with bloom at
    /// quarter size. Example: 1000×600 with seam 0.42 gives 1000×252 and 250×63. Both are rebuilt
    /// and cleared on any size change.
    /// </summary>
    private void EnsureLayeredTargets()
    {
        uint targetHeight = Math.Max(1, (uint)(_height * _seam));
        if (_layerEnergyTexture[0] is not null && _layerWidth == _width && _layerHeight == targetHeight) return;
        ReleaseLayeredTargets();
        _layerWidth = _width; _layerHeight = targetHeight;
        _layerBloomWidth = Math.Max(1, _width / 4); _layerBloomHeight = Math.Max(1, targetHeight / 4);
        for (int index = 0; index < 2; index++)
        {
            _layerEnergyTexture[index] = RenderTexture(_layerWidth, _layerHeight);
            _layerEnergyTarget[index] = _device.CreateRenderTargetView(_layerEnergyTexture[index]);
            _layerEnergyView[index] = _device.CreateShaderResourceView(_layerEnergyTexture[index]);
            _layerBloomTexture[index] = RenderTexture(_layerBloomWidth, _layerBloomHeight);
            _layerBloomTarget[index] = _device.CreateRenderTargetView(_layerBloomTexture[index]);
            _layerBloomView[index] = _device.CreateShaderResourceView(_layerBloomTexture[index]);
        }
        ClearEnergyField();
    }

    /// <summary>
    /// Half-float RGBA, bindable both as a render target and as a shader input, for the ping-pong
    /// passes.
    /// </summary>
    private ID3D11Texture2D RenderTexture(uint width, uint height) => _device.CreateTexture2D(new Texture2DDescription
    {
        Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = Format.R16G16B16A16_Float,
        SampleDescription = new(1, 0), BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Usage = ResourceUsage.Default
    });

    /// <summary>
    /// Zeroes both energy and both bloom targets, so the next frame starts without persistence from
    /// a different window or session.
    /// </summary>
    private void ClearEnergyField()
    {
        for (int index = 0; index < 2; index++)
        {
            if (_layerEnergyTarget[index] is { } target) _context.ClearRenderTargetView(target, new Color4(0, 0, 0, 0));
            if (_layerBloomTarget[index] is { } bloom) _context.ClearRenderTargetView(bloom, new Color4(0, 0, 0, 0));
        }
    }

    /// <summary>
    /// Disposes every view, target and texture of both pairs and nulls the slots, which makes
    /// EnsureLayeredTargets rebuild them.
    /// </summary>
    private void ReleaseLayeredTargets()
    {
        for (int index = 0; index < 2; index++)
        {
            _layerEnergyView[index]?.Dispose(); _layerEnergyTarget[index]?.Dispose(); _layerEnergyTexture[index]?.Dispose();
            _layerBloomView[index]?.Dispose(); _layerBloomTarget[index]?.Dispose(); _layerBloomTexture[index]?.Dispose();
            _layerEnergyView[index] = null; _layerEnergyTarget[index] = null; _layerEnergyTexture[index] = null;
            _layerBloomView[index] = null; _layerBloomTarget[index] = null; _layerBloomTexture[index] = null;
        }
    }

    private void ReleaseLayered()
    {
        ReleaseLayeredTargets();
        _layerTraceView?.Dispose(); _layerTraceTexture?.Dispose(); _layerSampler?.Dispose(); _layerConstants?.Dispose();
        _layerEnergyShader?.Dispose(); _layerBloomShader?.Dispose(); _layerCompositeShader?.Dispose();
        _layerTraceView = null; _layerTraceTexture = null; _layerSampler = null; _layerConstants = null;
        _layerEnergyShader = null; _layerBloomShader = null; _layerCompositeShader = null; _layerReady = false;
    }

    /// <summary>
    /// A critically damped spring (stiffness ω², damping 2ω), stepped semi-implicitly, with
    /// separate rise and fall frequencies. Example: dt 0.05 splits into ceil(0.05/0.012) = 5
    /// sub-steps of 0.01.
    /// </summary>
    internal static void SpringStep(ref float value, ref float velocity, float target, float dt, float riseHz, float fallHz)
    {
        // Fixed-cadence sub-stepping (≤12 ms): a frame hitch or a resume transient
        // must not wobble — or ring — the spring.
        int steps = Math.Max(1, (int)Math.Ceiling(dt / AnchorCatchUpStep));
        float step = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            float omega = 2 * MathF.PI * ((target > value) ? riseHz : fallHz);
            velocity += (omega * omega * (target - value) - 2 * omega * velocity) * step;
            value += velocity * step;
        }
    }

    /// <summary>Composes the effect settings into layered-renderer constants 0–6, relative to the defaults.</summary>
    internal static void ApplyEffectSettings(Vector4[] settings, ScopeEffectSetting.Values effects, float dt, float height)
    {
        if (settings.Length < 7) throw new ArgumentException("Layered-renderer settings require seven vectors.", nameof(settings));
        var defaults = ScopeEffectSetting.Defaults;
        settings[0] = new(dt, 2.2f * effects.PersistenceSeconds / defaults.PersistenceSeconds, 1.1f, height);
        // 1: TX fill; reset here so the mountain composite never inherits the tuning-mode TX fill.
        settings[1] = Vector4.Zero;
        // 2: blur pass selector, set per pass by the caller.
        settings[2] = Vector4.Zero;
        // Effect enables travel as floats.
        settings[3] = new(effects.BaselineEnabled ? 1 : 0, effects.BaselineGlow / defaults.BaselineGlow,
            effects.BaselineHazePx - defaults.BaselineHazePx, effects.BaselineCore / defaults.BaselineCore);
        settings[4] = new(effects.SignalLightingEnabled ? 1 : 0, effects.SignalGlow / defaults.SignalGlow,
            effects.SignalShine / defaults.SignalShine, effects.SignalBloom / defaults.SignalBloom);
        settings[5] = new(effects.CoreBrightness / defaults.CoreBrightness, effects.EdgeGlow / defaults.EdgeGlow,
            effects.PersistenceEnabled ? 1 : 0, effects.PersistenceIntensity / defaults.PersistenceIntensity);
        settings[6] = new(effects.PersistenceThreshold - defaults.PersistenceThreshold, effects.LightningEnabled ? 1 : 0,
            effects.LightningStrength / defaults.LightningStrength, effects.LightningFrequency - defaults.LightningFrequency);
    }

    /// <summary>
    /// Lightning follows the mean normalised trace level. A baseline tracks it with a 1.2 s time
    /// constant. The envelope decays with a 0.3 s time constant and jumps to the excess over
    /// baseline plus threshold, times 9 and the strength ratio, capped at 1.
    /// </summary>
    private void UpdateFlashEnvelope(ScopeRenderState state, float now)
    {
        var effects = ScopeEffectSetting.Current;
        if (!effects.LightningEnabled) { _flashEnvelope = 0; _flashLastNow = 0; return; }
        float range = Math.Max(.1f, state.LevelHigh - state.LevelLow);
        float level = 0;
        for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            level += Math.Clamp((_trace[bin].X - state.LevelLow) / range, 0, 1);
        level /= ScopeRenderSegments.MaximumBins;
        // The first call after enabling only seeds the baseline and clock, so no flash fires on
        // the first frame.
        if (_flashLastNow <= 0) { _flashBaseline = level; _flashLastNow = now; return; }
        float seconds = Math.Clamp(now - _flashLastNow, .001f, .1f);
        _flashLastNow = now;
        // A frequency above the default lowers the threshold exponentially. Example: +0.4 scales
        // it by e^−1, to about 0.0055.
        float threshold = FlashThreshold * MathF.Exp(-(effects.LightningFrequency - ScopeEffectSetting.Defaults.LightningFrequency) * 2.5f);
        // Excess is measured before the baseline moves. Example: level 0.05, baseline 0.02 and
        // threshold 0.015 give excess 0.015, which flashes to 0.135 at default strength.
        float excess = Math.Max(0, level - _flashBaseline - threshold);
        _flashBaseline += (level - _flashBaseline) * (1 - MathF.Exp(-seconds / FlashBaselineTau));
        _flashEnvelope *= MathF.Exp(-seconds / FlashDecaySeconds);
        float gain = effects.LightningStrength / ScopeEffectSetting.Defaults.LightningStrength;
        _flashEnvelope = Math.Max(_flashEnvelope, Math.Min(1, excess * FlashGain * gain));
    }

    private void UpdateSolidAnchor(ScopeRenderState state, float now)
    {
        if (!ScopeLayoutSetting.SolidSpectrum || !ScopeLayoutSetting.SolidLiveFloor)
        {
            _anchorReady = false;
            return;
        }
        // Wall clock, not rows, so every ease is in seconds.
        float dt = Math.Clamp(now - _anchorLastNow, 0f, 0.25f); _anchorLastNow = now;
        // Hold the anchor through transmit: the TX renderer writes the live bus into
        // the same trace rows, and chasing the keyed floor would misreport RX.
        if (state.Transmitting && _anchorReady) return;
        bool fineMap = _traceMap.SpanHz > 0;
        int traceFirst = Math.Clamp(fineMap ? _first : state.FirstBin, 0, ScopeRenderSegments.MaximumBins - 1);
        int traceLast = Math.Clamp(fineMap ? _last : state.LastBin, traceFirst, ScopeRenderSegments.MaximumBins - 1);
        Array.Clear(_anchorHistogram);
        // Levels are clamped to 0..1 and truncated to a byte bucket, so 1.0 lands in 255.
        for (int bin = traceFirst; bin <= traceLast; bin++) _anchorHistogram[(int)(Math.Clamp(_row[bin], 0f, 1f) * 255f)]++;
        int traceCount = traceLast - traceFirst + 1;
        // Example with 1000 traced bins: floor ranks 100..400, signal quantiles at ranks 150 and
        // 600, and a span sample of the top 10 bins.
        int floorSkip = traceCount * 10 / 100; // skip closed rows
        int floorTake = Math.Max(floorSkip + 1, traceCount * 40 / 100);
        int signalSkip = Math.Max(1, traceCount * 15 / 100);
        int signalTake = Math.Max(1, traceCount * 60 / 100);
        int cumulative = 0, lowQuantile = -1, highQuantile = 255;
        long noiseSum = 0; int noiseCount = 0;
        // Walks the buckets upward, accumulating the mean of the floor-rank band and noting the
        // 15% and 60% quantile buckets. It stops at the 60% bucket.
        for (int value = 0; value < _anchorHistogram.Length; value++)
        {
            int count = _anchorHistogram[value];
            int rankLow = Math.Max(cumulative, floorSkip);
            int rankHigh = Math.Min(cumulative + count, floorTake);
            if (rankHigh > rankLow) { noiseSum += (long)(rankHigh - rankLow) * value; noiseCount += rankHigh - rankLow; }
            cumulative += count;
            if (lowQuantile < 0 && cumulative >= signalSkip) lowQuantile = value;
            if (cumulative >= signalTake) { highQuantile = value; break; }
        }
        float floor = noiseCount > 0 ? noiseSum / (255f * noiseCount) : 0f;
        // Spread is the distance between the two quantiles, never below LiveMinSpread.
        float spread = Math.Max(LiveMinSpread, (highQuantile - Math.Max(0, lowQuantile)) / 255f);
        // Span sample: signal rows' own energy above the noise base (a symmetric
        // filter passes only what sits above the floor).
        int spanSkip = Math.Max(3, traceCount / 100);
        int spanTake = 0;
        long spanSum = 0;
        float spanMass = 0;
        float threshold = floor + 2.5f * spread;
        // Walks downward from the top bucket. It averages the highest spanSkip bins and
        // accumulates mass above floor + 2.5 spreads, stopping once below that threshold with the
        // sample full.
        for (int value = 255; value >= 0; value--)
        {
            int count = _anchorHistogram[value];
            float energy = value / 255f - threshold;
            if (energy > 0) spanMass += count * energy;
            int take = Math.Min(count, spanSkip - spanTake);
            if (take > 0)
            {
                spanSum += (long)take * value;
                spanTake += take;
            }
            if (energy <= 0 && spanTake >= spanSkip) break;
        }
        spanMass /= Math.Max(1, traceCount);
        float signal = Math.Max(0, spanSum / (255f * Math.Max(1, spanTake)) - floor);

        _rowFloor = floor;
        // The anchor snaps on first use, when the display span changes, or when the floor moves by
        // more than 0.12.
        if (!_anchorReady || _anchorSpanHz != state.DisplaySpanHz || Math.Abs(floor - _anchorFloor) > AnchorSnap)
        {
            // Snap the anchor on first use, a span change or a large floor jump.
            _peakHold = signal; _anchorFloor = floor;
            // The span is clamped between max(0.12, 4 spreads) and max(0.30, 4 spreads). Example:
            // signal 0.2 and spread 0.02 give 0.26, which is kept.
            _anchorSpan = Math.Clamp(signal * ScalePeakRoom, Math.Max(AnchorScaleMin, ScaleNoiseSpreads * spread), Math.Max(AnchorScale, ScaleNoiseSpreads * spread));
            _anchorSpanHz = state.DisplaySpanHz; _anchorReady = true;
            _liveFloorLevel = floor; _rowSpread = spread; _energyFast = _energySlow = spanMass; _signalLift = 0;
            return;
        }
        // The peak hold decays with a 12 s time constant unless a stronger signal arrives.
        _peakHold = Math.Max(signal, _peakHold * MathF.Exp(-dt / ScalePeakHoldSeconds));
        float quiet = Math.Max(AnchorScaleMin, ScaleNoiseSpreads * _rowSpread);
        // Closing targets the held peak: crowd noise leaves a settled room,
        // punch-ins are clipped by the shader rather than shrinking the scale.
        float target = Math.Clamp(_peakHold * ScalePeakRoom, quiet, Math.Max(AnchorScale, quiet));
        // The span opens toward a larger target with a 0.5 s time constant and closes with a 3 s
        // one.
        _anchorSpan += (target - _anchorSpan) * (1 - MathF.Exp(-dt / (target > _anchorSpan ? 0.5f : ScaleSettleSeconds)));
        _energyFast += (spanMass - _energyFast) * (1 - MathF.Exp(-dt / (spanMass > _energyFast ? SignalLiftRiseSeconds : SignalLiftFallSeconds)));
        _energySlow += (spanMass - _energySlow) * (1 - MathF.Exp(-dt / SignalLiftAverageSeconds));
        // Relative excess of fast over slow energy, clamped −0.35..0.7 and halved. This lift
        // shifts every bin of the live-floor solid trace.
        _signalLift = SignalLiftShare * Math.Clamp((_energyFast - _energySlow) / (_energySlow + SignalLiftQuietEnergy), -0.35f, CrashFractionFull);
        // The rolling statistics glide alike; the floor's contour glides slow
        // within float jitter and quicker (smoothstep) beyond it.
        _rowSpread += (spread - _rowSpread) * (1 - MathF.Exp(-dt / 2f));
        float gap = floor - _liveFloorLevel;
        // Smoothstep between 0.008 and 0.016 of floor gap. Gaps up to 0.008 glide with a 2 s time
        // constant; gaps of 0.016 or more glide with 0.12 s.
        float s = Math.Clamp((MathF.Abs(gap) - FloorJitter) / FloorJitter, 0f, 1f);
        float glide = LiveFloorSlowSeconds + (LiveFloorSeconds - LiveFloorSlowSeconds) * (s * s * (3f - 2f * s));
        _liveFloorLevel += gap * (1 - MathF.Exp(-dt / glide));
        bool snapping = MathF.Abs(_liveFloorLevel - _anchorFloor) > AnchorCatchUpStep;
        // The anchor floor drifts with a 240 s time constant, but catches up with a 3 s one
        // whenever the live floor sits more than 0.012 away from it.
        _anchorFloor += (floor - _anchorFloor) * (1 - MathF.Exp(-dt / (snapping ? AnchorCatchUpSeconds : AnchorSeconds)));
    }

    /// <summary>Advances the mountain class, its grass, and the silhouette; returns its source strength (0 when off).</summary>
    private float UpdateTxMountain(ScopeRenderState state, float dt)
    {
        bool feature = ScopeLayoutSetting.TxMountain;
        float target = feature && state.Transmitting ? 1 : 0;
        _mountainMix += (target - _mountainMix) * (1 - MathF.Exp(-dt / MountainSeconds));
        // Snaps the fade once within 0.004 of its target, so it settles at exactly 0 or 1.
        if (MathF.Abs(target - _mountainMix) < SignalLiftQuietEnergy) _mountainMix = target;
        if (!feature) { _mountainMix = 0; _mountainWallLeft = _mountainWallRight = 0; return 0; }
        if (_mountainMix <= 0 && !state.Transmitting) { _mountainWallLeft = _mountainWallRight = 0; return 0; }

        var map = _layerSettings[8];
        var window = _settings[1];
        float rawLow = _settings[3].Y, rawHigh = _settings[3].Z;
        // Swapped edges are reordered, so widthHz is positive and at least 1.
        if (rawHigh < rawLow) (rawLow, rawHigh) = (rawHigh, rawLow);
        float widthHz = Math.Max(1, rawHigh - rawLow);
        bool mapped = map.Y > 0;
        // Maps a relative frequency to a fractional TX bin, interpolates _txLive, and maps 3..113
        // on a 0..255 scale to 0..1. Example: live 0.25 gives 63.75, which becomes 0.55. With no
        // map it uses _txFill.
        float Grass(float hz)
        {
            if (!mapped) return Math.Clamp(_txFill, 0, 1);
            float texel = Math.Clamp(map.Z + (hz - map.X) / map.Y * (map.W - map.Z), map.Z, map.W);
            int lower = Math.Clamp((int)texel, 0, ScopeRenderSegments.MaximumBins - 1), upper = Math.Min(lower + 1, ScopeRenderSegments.MaximumBins - 1);
            float live = (_txLive[lower] + (_txLive[upper] - _txLive[lower]) * (texel - lower)) * 255;
            return Math.Clamp((live - 3) / 110, 0, 1);
        }
        // The wall height is the peak TX level sampled across the passband.
        float wallPeak = 0;
        // Wall height is the highest of 25 evenly spaced samples across the passband.
        for (int sample = 0; sample <= 24; sample++) wallPeak = Math.Max(wallPeak, Grass(rawLow + widthHz * sample / 24f));
        if (!state.Transmitting) wallPeak = 0;
        // The wall rises with a 0.03 s time constant and falls with 0.22 s. Both sides share one
        // height.
        _mountainWallLeft += (wallPeak - _mountainWallLeft) * (1 - MathF.Exp(-dt / (wallPeak > _mountainWallLeft ? 0.03f : 0.22f)));
        _mountainWallRight = _mountainWallLeft;

        _mountainRoll += dt;
        // Reseed the grass on each fresh TX frame, or every 90 ms while frames are stale.
        if (!ReferenceEquals(state.TxFrame?.Bins, _mountainFrame) || _mountainRoll > .09f)
        {
            _mountainFrame = state.TxFrame?.Bins;
            _mountainRoll = 0;
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            {
                float seed = _mountainRandom.NextSingle();
                _mountainGrassTarget[bin] = seed * seed;
            }
        }
        // Blades ease toward their targets with a 0.03 s time constant.
        float keep = 1 - MathF.Exp(-dt / .03f);
        for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++) _mountainGrass[bin] += (_mountainGrassTarget[bin] - _mountainGrass[bin]) * keep;
        float spanHz = window.Y, widthDisplayPx = Math.Max(1, window.W - window.Z);
        // Skirt width is the larger of 30% of the passband and 0.6% of the display span. Example:
        // a 2400 Hz passband in a 100 kHz span gives 720 Hz.
        float sigmaHz = Math.Max(0.3f * widthHz, 0.006f * Math.Max(1, (float)state.DisplaySpanHz)), mountainCenter = .5f * (rawLow + rawHigh);
        for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
        {
            // Converts the bin index to a relative frequency using the trace window: left, span,
            // first bin and last bin.
            float hz = window.X + (bin - window.Z) / widthDisplayPx * spanHz;
            float rampHz = MountainWallShare * widthHz;
            float offsetHz = MathF.Abs(hz - mountainCenter);
            float gain = _mountainGrass[bin];
            // Bins within half a passband width of the centre get the wall in Z, with a shoulder
            // of 0.5..1. Bins outside get an exponentially decaying skirt in Y.
            if (offsetHz <= rampHz)
            {
                float shoulder = .5f + .5f * MathF.Pow(1 - offsetHz / rampHz, 1.3f);
                _layerTrace[ScopeRenderSegments.MaximumBins + bin].Y = 0;
                _layerTrace[ScopeRenderSegments.MaximumBins + bin].Z = Math.Clamp(_mountainWallLeft * shoulder * (.62f + .46f * gain), 0, 1);
            }
            else
            {
                float outerHz = offsetHz - rampHz;
                // The grass factor blends from 0.62 + 0.46·gain at the ramp edge to 0.22 +
                // 1.05·gain a quarter passband width beyond it.
                float grass = .62f + .46f * gain + (.22f + 1.05f * gain - (.62f + .46f * gain)) * Math.Clamp(outerHz / (0.25f * widthHz), 0, 1);
                _layerTrace[ScopeRenderSegments.MaximumBins + bin].Y = _mountainWallLeft * .5f * MathF.Exp(-outerHz / sigmaHz) * grass;
                _layerTrace[ScopeRenderSegments.MaximumBins + bin].Z = 0;
            }
        }
        // The small floor keeps the return positive while transmit holds the mountain on, even at
        // a zero fade.
        return Math.Max(_mountainMix, .0001f);
    }

    /// <summary>
    /// Order: targets and reset, per-bin spring and solid level, sharpening, TX row and mountain,
    /// trace upload, constants, then the energy pass, two bloom passes and the composite into the
    /// back buffer.
    /// </summary>
    private unsafe void RenderLayered(ScopeRenderState state, float now)
    {
        EnsureLayeredTargets();
        // A toggle round-trip followed by a second in legacy must restart at rest, not resume the old motion and flash.
        if (!_layerActive) { ClearEnergyField(); _layerSpringReset = true; _layerLastNow = 0; _layerActive = true; }
        // Step length is clamped to 0.002–0.1 s. The first layered frame assumes 1/60 s.
        float dt = _layerLastNow > 0 ? Math.Clamp(now - _layerLastNow, .002f, .1f) : 1f / 60;
        _layerLastNow = now;
        var window = new ScopeFrequencyTransform(state.DisplayLeftHz, state.DisplaySpanHz);
        // A new frequency window clears the energy field, so persistence never smears old
        // frequencies into new positions.
        if (window != _layerWindow) { ClearEnergyField(); _layerWindow = window; }
        // Solid anchors the bus colour from the live floor; the Traditional branch keeps its legacy constants.
        bool liveFloor = ScopeLayoutSetting.SolidSpectrum && ScopeLayoutSetting.SolidLiveFloor;
        // Exponential weights for this frame. The live-floor mode uses its own rise and fall
        // constants; the other modes share SolidLiveSeconds.
        float relax = 1 - MathF.Exp(-dt / (liveFloor ? LiveFallSeconds : SolidLiveSeconds));
        float lift = liveFloor ? 1 - MathF.Exp(-dt / LiveRiseSeconds) : relax;
        float slow = 1 - MathF.Exp(-dt / LiveSlowSeconds);
        float fast = 1 - MathF.Exp(-dt / LiveFastSeconds);
        // Live momentum rides on its own longer weight.
        bool liveMomentum = ScopeLayoutSetting.SolidSpectrum && ScopeLayoutSetting.CalmGrass && !liveFloor;
        float slowWeight = 1 - MathF.Exp(-dt / CalmSlowSeconds);
        for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
        {
            float smoothed = _trace[bin].X;
            if (_layerSpringReset)
            {
                // The spring restarts at rest only on rebuilt maps.
                _layerSpring[bin] = smoothed;
                _layerVelocity[bin] = 0;
                _solidLive[bin] = _row[bin];
            }
            else
            {
                // The spring rises at 5.5 Hz and falls at 1.9 Hz toward the smoothed level.
                SpringStep(ref _layerSpring[bin], ref _layerVelocity[bin], smoothed, dt, 5.5f, 1.9f);
            }
            if (liveFloor && _anchorReady)
            {
                float noise = _row[bin] - _rowFloor;
                // Small innovations glide on the slow weight, large ones on the fast weight.
                if (_layerSpringReset) _liveDeviation[bin] = noise;
                float 
                    innovation = noise - _liveDeviation[bin],
                    cut = Math.Clamp((MathF.Abs(innovation) - 3.5f * _rowSpread) / (3 * _rowSpread),
                        0f, 1f);
                // Innovations under 3.5 spreads take the slow weight and those over 6.5 spreads
                // take the fast one, with a smoothstep between.
                _liveDeviation[bin] += innovation * (slow + (fast - slow) * cut * cut * (3 - 2 * cut));
                float deviation = _liveDeviation[bin];
                float calmKnee = LiveNoiseKnee * _rowSpread;
                // A soft knee compresses small deviations, scaled by the anchor span. Example:
                // spread 0.01, deviation 0.03 and span 0.3 give 0.0667, which the 1.25 power turns
                // into about 0.034.
                float normalized = deviation * MathF.Abs(deviation) / (MathF.Abs(deviation) + calmKnee) / _anchorSpan;
                // The floor offset is clamped to −0.3..0.45 of FloorScale, then the signal lift
                // and the signed compressed deviation are added.
                float level = Math.Clamp((_liveFloorLevel - _anchorFloor) / FloorScale, -0.3f,
                        CrashFractionStart) + _signalLift
                    + MathF.Sign(normalized) *
                    MathF.Pow(MathF.Abs(normalized), LiveDeviationPower);
                _solidLive[bin] = _anchorFloor + _anchorSpan * level;
            }
            else
            {
                float gap = _row[bin] - _solidLive[bin];
                // Each glide holds on its own temporal weight; with live momentum,
                // rows well above the median ride the longer weight less.
                float weight = gap > 0 ? lift : relax;
                if (liveMomentum)
                {
                    // Fraction of the way from 2.5 to 5.5 sigmas above the median. Quiet bins keep
                    // the long calm weight; strong bins keep their own rise or fall weight.
                    float signal = Math.Clamp(((Math.Max(_row[bin], _solidLive[bin]) - _calmMedian) / _calmSigma - CalmSignalLow) / (CalmSignalHigh - CalmSignalLow), 0f, 1f);
                    weight = slowWeight + (weight - slowWeight) * signal;
                }
                _solidLive[bin] += gap * weight;
            }
            _layerTrace[bin] = new(_layerSpring[bin], _trace[bin].Y, _solidLive[bin], _layerVelocity[bin]);
        }
        if (ScopeLayoutSetting.SolidSpectrum && !liveFloor)
        {
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            {
                // Unsharp mask against the adjacent bins.
                float blur = 0.5f * (_solidLive[Math.Max(0, bin - 1)] + _solidLive[Math.Min(ScopeRenderSegments.MaximumBins - 1, bin + 1)]);
                // With live momentum, noise is calmed through the median and the
                // sharpening fades in above the signal threshold.
                if (!liveMomentum) _layerTrace[bin].Z = _solidLive[bin] + SolidPeakContrast * (_solidLive[bin] - blur);
                else
                {
                    float gap = _solidLive[bin] - _calmMedian, noiseKnee = CalmKneeSigmas * _calmSigma;
                    float signal = Math.Clamp(((_solidLive[bin] - _calmMedian) / _calmSigma - CalmSignalLow) / (CalmSignalHigh - CalmSignalLow), 0f, 1f);
                    // A soft knee of 0.8 sigma pulls near-median bins toward the median, leaving
                    // strong signals almost unchanged.
                    float calmed = _calmMedian + gap * MathF.Abs(gap) / (MathF.Abs(gap) + noiseKnee);
                    _layerTrace[bin].Z = calmed + signal * SolidPeakContrast * (_solidLive[bin] - blur);
                }
            }
        }
        // While the mountain is shown, the solid RX level drops to the bottom of the level window.
        if (_txSolid)
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++) _layerTrace[bin].Z = state.LevelLow;
        _layerSpringReset = false;
        // The TX row is filled only for a frame with at least MaximumBins bins and a positive
        // span. Otherwise it and _txLive are zeroed and the TX map is cleared.
        if (state.Transmitting && state.TxFrame is { } txFrame && txFrame.Bins.Length >= ScopeRenderSegments.MaximumBins && txFrame.SpanHz > 0)
        {
            float txWeight = 1 - MathF.Exp(-dt / TxLiveSeconds);
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            {
                _txLive[bin] += (txFrame.Bins[bin] - _txLive[bin]) * txWeight;
                _layerTrace[ScopeRenderSegments.MaximumBins + bin] = new(_txLive[bin], 0, 0, 0);
            }
            // Without an explicit window, the left edge is the frame centre minus half its span.
            long txWindow = txFrame.WindowLeftHz ?? (txFrame.CenterHz - txFrame.SpanHz / 2);
            _layerSettings[8] = new(RelativeHz(txWindow, state.DisplayLeftHz), txFrame.SpanHz, txFrame.FirstBin, txFrame.LastBin);
        }
        else { Array.Clear(_txLive); Array.Clear(_layerTrace, ScopeRenderSegments.MaximumBins, ScopeRenderSegments.MaximumBins); _layerSettings[8] = default; }
        float mountainStrength = UpdateTxMountain(state, dt);
        if (mountainStrength > 0 && _layerSettings[8].Y > 0)
        {
            // Four-neighbour unsharp mask on the grass.
            for (int bin = 0; bin < ScopeRenderSegments.MaximumBins; bin++)
            {
                float blur = .25f * (_txLive[Math.Max(0, bin - 1)] + _txLive[Math.Min(ScopeRenderSegments.MaximumBins - 1, bin + 1)]
                    + _txLive[Math.Max(0, bin - 2)] + _txLive[Math.Min(ScopeRenderSegments.MaximumBins - 1, bin + 2)]);
                // Four-neighbour sharpening with gain 1.4, clamped to 0..1, on the mountain's TX
                // level.
                _layerTrace[ScopeRenderSegments.MaximumBins + bin].X = Math.Clamp(_txLive[bin] + SolidPeakContrast * 4 * (_txLive[bin] - blur), 0f, 1f);
            }
        }
        // The default box uploads both texture rows, RX and TX, from the 2·MaximumBins array.
        fixed (Vector4* trace = _layerTrace) _context.UpdateSubresource(_layerTraceTexture, 0, default, (IntPtr)trace, ScopeRenderSegments.MaximumBins * 16u, 0);
        // Double-buffered energy ping-pong: the composite's bloom tap and the
        // vertical blur pass stay well-defined every frame (no stale SRV, no
        // self-read).
        int read = _layerPing, write = 1 - _layerPing;
        _context.OMSetBlendState(null);
        _context.OMSetDepthStencilState(null, 0);
        _context.RSSetState(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertex);
        _context.PSSetConstantBuffer(0, _constants);
        _context.PSSetConstantBuffer(1, _layerConstants);
        _context.PSSetSampler(0, _layerSampler);
        // Slots 0–3 and 8–11 come from this frame's legacy set, 4 is the layered trace, 7 the
        // palette, and 5 and 6 change per pass.
        var layeredViews = new ID3D11ShaderResourceView[12];
        Array.Copy(_views, layeredViews, 4);
        layeredViews[4] = _layerTraceView;
        layeredViews[7] = _paletteLutView;
        layeredViews[8] = _views[8];
        layeredViews[9] = _views[9];
        layeredViews[10] = _views[10];
        layeredViews[11] = _views[11];
        // Fills slots 0–6. Slots 1 and 2 are then overwritten below, as the layout requires.
        ApplyEffectSettings(_layerSettings, ScopeEffectSetting.Current, dt, _layerHeight);
        // Telemetry eases on the same wall clock as every gauge.
        _txFill = TxVisualiserMath.Smooth(_txFill, state.TxLevel, dt, state.Transmitting);
        _txDrive = TxVisualiserMath.Smooth(_txDrive, state.TxDrive, dt, state.Transmitting);
        if (state.Transmitting != _tracedTransmitting)
        {
            _tracedTransmitting = state.Transmitting;
            FT710Remote.Infrastructure.TxVisualTrace.Log("render", state.Transmitting, null);
        }
        // TX blanking eases with a 0.035 s time constant toward 1 while keying (not on the TS
        // theme), then snaps when within 0.004.
        _txBlank += ((state.Transmitting && !FT710Remote.Themes.ThemeManager.UsesTsScope ? 1f : 0f) - _txBlank) * (1f - MathF.Exp(-dt / TxBlankSeconds));
        if (MathF.Abs((state.Transmitting && !FT710Remote.Themes.ThemeManager.UsesTsScope ? 1f : 0f) - _txBlank) < SignalLiftQuietEnergy) _txBlank = state.Transmitting && !FT710Remote.Themes.ThemeManager.UsesTsScope ? 1f : 0f;
        _layerSettings[1] = new(_crashCalm, _txFill, _txDrive, _txBlank);
        _layerSettings[7] = new(SolidNow ? 1 : 0, (float)ScopeLayoutSetting.SolidColours, SolidFollowsPalette(SpectrumPaletteSetting.Palette.Kind) ? 1 : 0, mountainStrength);
        // Decays only after being packed for this frame. Values under 0.001 snap to zero.
        _crashCalm *= MathF.Exp(-dt / CrashCalmSeconds); if (_crashCalm < .001f) _crashCalm = 0;
        fixed (Vector4* constants = _layerSettings) _context.UpdateSubresource(_layerConstants, 0, default, (IntPtr)constants, 0, 0);
        // Energy target.
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_layerEnergyTarget[write]);
        _context.RSSetViewport(new Viewport(_layerWidth, _layerHeight));
        layeredViews[5] = _layerEnergyView[read];
        // The energy pass reads last frame's energy and last frame's final bloom.
        layeredViews[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, layeredViews);
        _context.PSSetShader(_layerEnergyShader);
        _context.Draw(3, 0);
        // Bloom: vertical over the just-written energy, then horizontal into bloom ping 1 for the composite.
        _layerSettings[2] = new(1.4f / _layerWidth, 3 / (float)_layerHeight, 1, 0);
        fixed (Vector4* constants = _layerSettings) _context.UpdateSubresource(_layerConstants, 0, default, (IntPtr)constants, 0, 0);
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_layerBloomTarget[0]);
        _context.RSSetViewport(new Viewport(_layerBloomWidth, _layerBloomHeight));
        layeredViews[5] = _layerEnergyView[write];
        layeredViews[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, layeredViews);
        _context.PSSetShader(_layerBloomShader);
        _context.Draw(3, 0);
        // Second blur: bloom 0 into bloom 1, which the composite and next frame's energy pass
        // read.
        _layerSettings[2] = new(2f / _layerBloomWidth, 2 / (float)_layerBloomHeight, 0, 1);
        fixed (Vector4* constants = _layerSettings) _context.UpdateSubresource(_layerConstants, 0, default, (IntPtr)constants, 0, 0);
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_layerBloomTarget[1]);
        layeredViews[5] = _layerBloomView[0];
        layeredViews[6] = _layerEnergyView[write];
        _context.PSSetShaderResources(0, layeredViews);
        _context.Draw(3, 0);
        // Composite onto the back buffer.
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_target);
        _context.RSSetViewport(new Viewport(_width, _height));
        // The composite reads this frame's energy and final bloom and writes to the back buffer at
        // panel size.
        layeredViews[5] = _layerEnergyView[write];
        layeredViews[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, layeredViews);
        _context.PSSetShader(_layerCompositeShader);
        _context.Draw(3, 0);
        // The texture just written becomes next frame's read side.
        _layerPing = write;
    }

    private unsafe void UploadPaletteLutIfChanged()
    {
        // Uploads only when the palette setting's version differs from the last one uploaded.
        int version = SpectrumPaletteSetting.LutVersion;
        if (version == _paletteLutVersion) return;
        fixed (float* lut = SpectrumPaletteSetting.Palette.GpuLut)
            _context.UpdateSubresource(_paletteLut, 0, default, (IntPtr)lut, 1024u * 4 * 4, 0);
        _paletteLutVersion = version;
    }

    /// <summary>
    /// Copies the back buffer through a CPU-readable staging texture of the same size and format.
    /// Rows are copied by RowPitch, which can exceed width·4, into a packed top-down BGRA array.
    /// Example: width 1000 gives 4000 bytes per row.
    /// </summary>
    private byte[] ReadPixels()
    {
        using var back = _swap.GetBuffer<ID3D11Texture2D>(0);
        var desc = back.Description;
        desc.Usage = ResourceUsage.Staging;
        desc.BindFlags = BindFlags.None;
        desc.CPUAccessFlags = CpuAccessFlags.Read;
        desc.MiscFlags = ResourceOptionFlags.None;
        using var staging = _device.CreateTexture2D(desc);
        _context.CopyResource(staging, back);
        _context.Map(staging, 0, MapMode.Read, MapFlags.None, out var mapped).CheckError();
        try
        {
            var bytes = new byte[_width * _height * 4];
            for (int y = 0; y < _height; y++)
                Marshal.Copy(IntPtr.Add(mapped.DataPointer, y * (int)mapped.RowPitch), bytes, y * (int)_width * 4, (int)_width * 4);
            return bytes;
        }
        finally { _context.Unmap(staging, 0); }
    }

    /// <summary>
    /// Detaches the Direct2D target before releasing the back-buffer views. Then it releases the
    /// layered objects and the kept objects newest first, so the device and context go last. The
    /// null checks let it run after a partial construction.
    /// </summary>
    public void Dispose()
    {
        if (_textContext is not null) _textContext.Target = null;
        _textTarget?.Dispose(); _textTarget = null;
        _target?.Dispose(); _target = null;
        ReleaseLayered();
        for (int index = _resources.Count - 1; index >= 0; index--) _resources[index].Dispose();
        _resources.Clear();
    }
}
