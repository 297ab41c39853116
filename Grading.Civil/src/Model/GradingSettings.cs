using System;
using System.Collections.ObjectModel;
using Grading.Core;
using Obbeto.Civil.Infrastructure;

namespace Grading.Civil.Model
{
    /// <summary>Настройки одной площадки; хранятся в чертеже (GradingStore) как XML.</summary>
    public sealed class GradingSettings : ObservableObject
    {
        // Параметры расчёта по умолчанию берутся у движка.
        static readonly GradingParams D = new GradingParams();

        /// <summary>Ключ записи в чертеже; 32 символа.</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>Ручка TIN-поверхности, созданной первым построением.</summary>
        public string? SurfaceHandle { get; set; }
        /// <summary>Итог последнего построения; null — не строилась. Без уведомлений.</summary>
        public GradingSummary? Result { get; set; }

        public LineRef? Boundary { get => _boundary; set => Set(ref _boundary, value); }
        /// <summary>
        /// These collections are get-only and never replaced. Edits to their contents raise
        /// CollectionChanged, not PropertyChanged.
        /// </summary>
        public ObservableCollection<LineRef> Buildings { get; } = new ObservableCollection<LineRef>();
        public ObservableCollection<ForbiddenRange> Forbidden { get; } = new ObservableCollection<ForbiddenRange>();

        /// <summary>
        /// Every setter goes through Set, so only a changed value raises PropertyChanged. No value
        /// is validated or range-checked here.
        /// </summary>
        public string Name { get => _name; set => Set(ref _name, value); }
        public string SurfaceName { get => _surfaceName; set => Set(ref _surfaceName, value); }
        public string? SurfaceStyle { get => _surfaceStyle; set => Set(ref _surfaceStyle, value); }
        public string? LayerPrefix { get => _layerPrefix; set => Set(ref _layerPrefix, value); }
        public bool AutoRebuild { get => _autoRebuild; set => Set(ref _autoRebuild, value); }

        /// <summary>Уклоны — в промилле, как в палитре.</summary>
        public double SlopeMin { get => _slopeMin; set => Set(ref _slopeMin, value); }
        public double SlopeMax { get => _slopeMax; set => Set(ref _slopeMax, value); }
        public double DrainOffset { get => _drainOffset; set => Set(ref _drainOffset, value); }
        public double FillRatio { get => _fillRatio; set => Set(ref _fillRatio, value); }
        public double CutRatio { get => _cutRatio; set => Set(ref _cutRatio, value); }
        public double FillMaxHeight { get => _fillMaxHeight; set => Set(ref _fillMaxHeight, value); }
        public double CutMaxHeight { get => _cutMaxHeight; set => Set(ref _cutMaxHeight, value); }
        public bool FillWallOnly { get => _fillWallOnly; set => Set(ref _fillWallOnly, value); }
        public bool CutWallOnly { get => _cutWallOnly; set => Set(ref _cutWallOnly, value); }
        public double MinStructure { get => _minStructure; set => Set(ref _minStructure, value); }
        public double WallThickness { get => _wallThickness; set => Set(ref _wallThickness, value); }
        public double HatchStep { get => _hatchStep; set => Set(ref _hatchStep, value); }
        public bool PlaceGratings { get => _placeGratings; set => Set(ref _placeGratings, value); }
        public double GratingSpacing { get => _gratingSpacing; set => Set(ref _gratingSpacing, value); }
        /// <summary>Шаг сетки расчёта, м; 0 — автоматически.</summary>
        public double Resolution { get => _resolution; set => Set(ref _resolution, value); }

        /// <summary>
        /// Slopes are kept in per mille for the palette and divided by 1000 for the engine, so 5
        /// becomes 0.005. All other values pass unchanged. AutoRebuild, the names, the style, the
        /// layer prefix and the geometry are not part of the parameters.
        /// </summary>
        public GradingParams ToParams() => new GradingParams
        {
            SlopeMin = SlopeMin / 1000, SlopeMax = SlopeMax / 1000, DrainOffset = DrainOffset,
            FillRatio = FillRatio, CutRatio = CutRatio, FillMaxHeight = FillMaxHeight, CutMaxHeight = CutMaxHeight,
            FillWallOnly = FillWallOnly, CutWallOnly = CutWallOnly, MinStructure = MinStructure,
            WallThickness = WallThickness, HatchStep = HatchStep, PlaceGratings = PlaceGratings,
            GratingSpacing = GratingSpacing, Resolution = Resolution
        };

        LineRef? _boundary;
        /// <summary>
        /// New settings always start with these names, whatever other sites the drawing already
        /// holds.
        /// </summary>
        string _name = "Площадка 1", _surfaceName = "Проектная поверхность 1";
        string? _surfaceStyle, _layerPrefix = "ПП_";
        bool _autoRebuild = true, _fillWallOnly = D.FillWallOnly, _cutWallOnly = D.CutWallOnly, _placeGratings = D.PlaceGratings;
        /// <summary>
        /// Slopes are converted the other way for the defaults, so an engine slope of 0.003 starts
        /// as 3 in the palette.
        /// </summary>
        double _slopeMin = D.SlopeMin * 1000, _slopeMax = D.SlopeMax * 1000, _drainOffset = D.DrainOffset,
            _fillRatio = D.FillRatio, _cutRatio = D.CutRatio, _fillMaxHeight = D.FillMaxHeight, _cutMaxHeight = D.CutMaxHeight,
            _minStructure = D.MinStructure, _wallThickness = D.WallThickness, _hatchStep = D.HatchStep,
            _gratingSpacing = D.GratingSpacing, _resolution = D.Resolution;
    }

    /// <summary>Ссылка на линию чертежа: ручка и имя для списка.</summary>
    public sealed class LineRef
    {
        /// <summary>
        /// Unset values are empty strings, not null.
        /// </summary>
        public string Handle { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>Участок границы без откосов и стенок: дуговые положения вдоль границы.</summary>
    public sealed class ForbiddenRange
    {
        /// <summary>
        /// S0 and S1 are stored as given, and no order between them is enforced.
        /// </summary>
        public double S0 { get; set; }
        public double S1 { get; set; }
    }

    /// <summary>Итог построения для палитры.</summary>
    public sealed class GradingSummary
    {
        public double MinSlope { get; set; }
        public double MaxSlope { get; set; }
        public double MaxWall { get; set; }
        public double MaxFill { get; set; }
        public double MaxCut { get; set; }
        public double FillLength { get; set; }
        public double CutLength { get; set; }
        public double WallLength { get; set; }
        public int Walls { get; set; }
        public int Gratings { get; set; }
        public int Problems { get; set; }
        public double Seconds { get; set; }
        public DateTime BuiltAt { get; set; }
    }
}
