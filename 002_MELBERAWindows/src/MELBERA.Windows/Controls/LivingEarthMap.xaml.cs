/*
 * Draws a decorative map with a client marker, a server marker, their labels and a curved Bezier
 * arc between them, and plays a looping storyboard while the control is shown. Callers set the
 * ends through SetClientLocation or one of the SetServerLocation overloads. Each of these stores a
 * projected canvas point and calls UpdateMapGeometry, which repositions the named elements and
 * rebuilds the geometry shared by the three flow paths. The Loaded, Unloaded and IsVisibleChanged
 * handlers all route through UpdateAnimationState or StopAnimations, and _isRunning keeps starts
 * and stops from repeating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Melbera.Windows.Controls;

public partial class LivingEarthMap : UserControl
{
    public static readonly DependencyProperty ClientLocationProperty =
        DependencyProperty.Register(
            nameof(ClientLocation),
            typeof(string),
            typeof(LivingEarthMap),
            new PropertyMetadata("Санкт-Петербург"));

    public static readonly DependencyProperty ClientHintProperty =
        DependencyProperty.Register(
            nameof(ClientHint),
            typeof(string),
            typeof(LivingEarthMap),
            new PropertyMetadata("Определено приблизительно по IP"));

    public static readonly DependencyProperty ServerLocationProperty =
        DependencyProperty.Register(
            nameof(ServerLocation),
            typeof(string),
            typeof(LivingEarthMap),
            new PropertyMetadata("AUTO · оптимальный сервер"));

    private Storyboard? _storyboard;
    /// <summary>
    /// Canvas coordinates used before any Set call, so the constructor can already place the
    /// markers and the arc.
    /// </summary>
    private Point _clientPoint = new(700, 145);
    private Point _serverPoint = new(352, 274);
    /// <summary>
    /// True between Begin and Remove, so the storyboard is never begun twice and never removed when
    /// it is not running.
    /// </summary>
    private bool _isRunning;

    public LivingEarthMap()
    {
        InitializeComponent();
        // Must follow InitializeComponent because it positions the named XAML elements.
        UpdateMapGeometry();
    }

    public string ClientLocation
    {
        get => (string)GetValue(ClientLocationProperty);
        set => SetValue(ClientLocationProperty, value);
    }

    public string ClientHint
    {
        get => (string)GetValue(ClientHintProperty);
        set => SetValue(ClientHintProperty, value);
    }

    public string ServerLocation
    {
        get => (string)GetValue(ServerLocationProperty);
        set => SetValue(ServerLocationProperty, value);
    }

    public void SetClientLocation(string displayName, string hint, double latitude, double longitude)
    {
        // A null or blank name falls back to a generic label, but the hint is stored exactly as
        // given.
        ClientLocation = string.IsNullOrWhiteSpace(displayName) ? "Ваше местоположение" : displayName;
        ClientHint = hint;
        _clientPoint = Project(latitude, longitude);
        UpdateMapGeometry();
    }

    public void SetServerLocation(string displayName, string? coordinateHint = null)
    {
        ServerLocation = displayName;
        // The hint, when given, takes priority over the display name for the coordinate lookup,
        // while the display name is still what is shown.
        var (latitude, longitude) = ResolveServerCoordinates(coordinateHint ?? displayName);
        _serverPoint = Project(latitude, longitude);
        UpdateMapGeometry();
    }

    public void SetServerLocation(string displayName, double latitude, double longitude)
    {
        ServerLocation = displayName;
        _serverPoint = Project(latitude, longitude);
        UpdateMapGeometry();
    }

    private void LivingEarthMap_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateAnimationState();
    }

    private void LivingEarthMap_Unloaded(object sender, RoutedEventArgs e)
    {
        // Останавливается только локальная декоративная анимация карты.
        // Состояние VPN-соединения и системный прокси здесь не затрагиваются.
        StopAnimations();
    }

    private void LivingEarthMap_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateAnimationState();
    }

    private void UpdateAnimationState()
    {
        if (!IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            StopAnimations();
            return;
        }

        if (_isRunning)
        {
            return;
        }

        // The resource is looked up once and cached. Beginning it as controllable on this control
        // is what lets StopAnimations later remove it from the same target.
        _storyboard ??= (Storyboard)FindResource("LivingMapStoryboard");
        _storyboard.Begin(this, isControllable: true);
        _isRunning = true;
    }

    private void StopAnimations()
    {
        if (!_isRunning || _storyboard is null)
        {
            return;
        }

        _storyboard.Remove(this);
        _isRunning = false;
    }

    private void UpdateMapGeometry()
    {
        Canvas.SetLeft(ClientHalo, _clientPoint.X - (ClientHalo.Width / 2));
        Canvas.SetTop(ClientHalo, _clientPoint.Y - (ClientHalo.Height / 2));
        Canvas.SetLeft(ClientDot, _clientPoint.X - (ClientDot.Width / 2));
        Canvas.SetTop(ClientDot, _clientPoint.Y - (ClientDot.Height / 2));

        Canvas.SetLeft(ServerHalo, _serverPoint.X - (ServerHalo.Width / 2));
        Canvas.SetTop(ServerHalo, _serverPoint.Y - (ServerHalo.Height / 2));
        Canvas.SetLeft(ServerDot, _serverPoint.X - (ServerDot.Width / 2));
        Canvas.SetTop(ServerDot, _serverPoint.Y - (ServerDot.Height / 2));

        // Near the right edge the label flips to the left of the dot. At X=800 it starts at 580,
        // at X=700 it starts at 705, and either value is then kept within 18..742.
        var clientLabelLeft = _clientPoint.X > 725 ? _clientPoint.X - 220 : _clientPoint.X + 5;
        Canvas.SetLeft(ClientLabel, Math.Clamp(clientLabelLeft, 18, 742));
        Canvas.SetTop(ClientLabel, Math.Clamp(_clientPoint.Y - 39, 18, 400));

        // Near the bottom the server label moves above the dot. At Y=400 its top is 334, while at
        // the default Y=274 it sits below at 298.
        var serverLabelTop = _serverPoint.Y > 380 ? _serverPoint.Y - 66 : _serverPoint.Y + 24;
        Canvas.SetLeft(ServerLabel, Math.Clamp(_serverPoint.X - 102, 18, 742));
        Canvas.SetTop(ServerLabel, Math.Clamp(serverLabelTop, 18, 414));

        var dx = _serverPoint.X - _clientPoint.X;
        // The arc rises more for wider spans. For the default points, dx is -348, so lift is 55.68
        // and topY is 145-55.68=89.32. That places controlA at X 602.56 and controlB at (449.44,
        // 102.22).
        var lift = Math.Clamp(Math.Abs(dx) * 0.16, 34, 92);
        var topY = Math.Min(_clientPoint.Y, _serverPoint.Y) - lift;
        var controlA = new Point(_clientPoint.X + (dx * 0.28), topY);
        var controlB = new Point(_clientPoint.X + (dx * 0.72), topY + (Math.Abs(_serverPoint.Y - _clientPoint.Y) * 0.10));
        var figure = new PathFigure
        {
            StartPoint = _clientPoint,
            IsClosed = false,
            IsFilled = false
        };
        figure.Segments.Add(new BezierSegment(controlA, controlB, _serverPoint, isStroked: true));

        var geometry = new PathGeometry([figure]);
        // Freezing makes the geometry immutable so the same instance can back all three paths.
        geometry.Freeze();
        FlowGlowPath.Data = geometry;
        FlowBasePath.Data = geometry;
        FlowPath.Data = geometry;
    }

    private static Point Project(double latitude, double longitude)
    {
        const double minX = 45;
        const double maxX = 915;
        const double minY = 45;
        const double maxY = 435;

        // A linear latitude/longitude mapping. Frankfurt (50.1109, 8.6821) gives about (365.2,
        // 273.5). New York's longitude gives x=-875, which the clamp pins to 45, so distant places
        // stick to the map edge.
        var x = 235 + (longitude * 15.0);
        var y = 933 - (latitude * 13.16);
        return new Point(
            Math.Clamp(x, minX, maxX),
            Math.Clamp(y, minY, maxY));
    }

    /// <summary>
    /// Checks run in order and the first match wins. Saint Petersburg is tested before the broader
    /// RUSSIA match, and any unmatched text falls back to the Frankfurt coordinates.
    /// </summary>
    private static (double Latitude, double Longitude) ResolveServerCoordinates(string value)
    {
        if (ContainsAny(value, "AMSTERDAM", "NETHERLANDS", "MELBERA NL"))
        {
            return (52.3676, 4.9041);
        }

        if (ContainsAny(value, "HELSINKI", "FINLAND", "MELBERA FI"))
        {
            return (60.1699, 24.9384);
        }

        if (ContainsAny(value, "FRANKFURT", "GERMANY", "DEUTSCHLAND", "MELBERA DE"))
        {
            return (50.1109, 8.6821);
        }

        if (ContainsAny(value, "PARIS", "FRANCE", "MELBERA FR"))
        {
            return (48.8566, 2.3522);
        }

        if (ContainsAny(value, "LONDON", "UNITED KINGDOM", "MELBERA UK", "MELBERA GB"))
        {
            return (51.5074, -0.1278);
        }

        if (ContainsAny(value, "WARSAW", "POLAND", "MELBERA PL"))
        {
            return (52.2297, 21.0122);
        }

        if (ContainsAny(value, "STOCKHOLM", "SWEDEN", "MELBERA SE"))
        {
            return (59.3293, 18.0686);
        }

        if (ContainsAny(value, "NEW YORK", "UNITED STATES", "MELBERA US"))
        {
            return (40.7128, -74.0060);
        }

        if (ContainsAny(value, "SAINT PETERSBURG", "ST. PETERSBURG", "САНКТ-ПЕТЕРБУРГ", "MELBERA SPB"))
        {
            return (59.9343, 30.3351);
        }

        if (ContainsAny(value, "MOSCOW", "МОСКВА", "RUSSIA", "MELBERA RU"))
        {
            return (55.7558, 37.6173);
        }

        return (50.1109, 8.6821);
    }

    private static bool ContainsAny(string value, params string[] candidates)
    {
        // Returns true when any candidate occurs anywhere in value under ordinal, case-insensitive
        // comparison. With no candidates it returns false.
        return Array.Exists(candidates, candidate =>
            value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
    }
}
