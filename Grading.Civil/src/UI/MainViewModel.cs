/*
 * Holds the state and commands of a WPF panel for designing graded sites, stored per drawing, in
 * AutoCAD Civil 3D. Reload fills the list of setups from the active drawing's registry and selects
 * the first one. Each command collects input or runs a build, clear or delete through Run, which
 * executes it in AutoCAD's command context while IsBusy disables the other commands. Changes to
 * the selected setup are written back to the drawing by Persist. RefreshResult copies the last
 * build result kept in GradingService.Last into the problem list and the summary texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CivilKit.Shared.Licensing;
using Grading.Civil.Model;
using Grading.Civil.Services;
using Obbeto.Civil.Infrastructure;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Grading.Civil.UI;

/// <summary>
/// Binding target for the panel; every change to Current, IsBusy or the result raises the
/// notifications that the bound texts and command states depend on.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setups of the active drawing, in registry order; Reload and DeleteSetup keep at least one
    /// entry so that Current can always point to Setups[0].
    /// </summary>
    public ObservableCollection<GradingSettings> Setups { get; } = new();

    /// <summary>Проблемные места последней постройки — показываются над кнопками;
    /// двойной щелчок по строке центрирует вид на место беды.</summary>
    public ObservableCollection<ProblemItem> Problems { get; } = new();

    /// <summary>
    /// Wires the license panel and every command; each CanExecute predicate also checks IsBusy, so
    /// nothing can start while a Run action is still pending.
    /// </summary>
    public MainViewModel()
    {
        License = new LicensePanel(GradingService.License, "Проектная поверхность участка",
            m => { SetStatus(m); });
        // Build's CanExecute reads LicenseOk, so a change in the license state must make WPF query
        // the commands again.
        License.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicensePanel.LicenseOk)) CommandManager.InvalidateRequerySuggested();
        };

        NewCommand = new RelayCommand(NewSetup, () => HasDocument && !IsBusy);
        DeleteCommand = new RelayCommand(DeleteSetup, () => Current != null && !IsBusy);

        PickBuildingsCommand = new RelayCommand(PickBuildings, () => Current != null && !IsBusy);
        // Removing a building only changes the list and saves it; the surface is not rebuilt here.
        RemoveBuildingCommand = new RelayCommand(p =>
        {
            if (p is LineRef lr)
            {
                Current!.Buildings.Remove(lr);
                Persist();
            }
        });
        PickBoundaryCommand = new RelayCommand(PickBoundary, () => Current != null && !IsBusy);
        AddForbiddenCommand = new RelayCommand(AddForbidden, () => Current?.Boundary != null && !IsBusy);
        // Removing a range redraws the marked boundary parts at once, through Run, without
        // rebuilding the surface.
        RemoveForbiddenCommand = new RelayCommand(p =>
        {
            if (p is ForbiddenRange r)
            {
                Current!.Forbidden.Remove(r);
                RedrawForbidden();
            }
        });

        BuildCommand = new RelayCommand(Build, () => Current != null && !IsBusy && License.LicenseOk);
        ClearCommand = new RelayCommand(Clear, () => Current?.Result != null && !IsBusy);
        // The wall schedule is offered only when the last result contains at least one retaining
        // wall.
        TableCommand = new RelayCommand(InsertTable, () => Current?.Result is { Walls: > 0 } && !IsBusy);
        // The parameter is the double-clicked row; the zoom target is its point already shifted to
        // world coordinates by RefreshResult.
        ZoomCommand = new RelayCommand(p => { if (p is ProblemItem it) Zoom(it.At); });

        // после автоматической перестройки площадки обновляем показ результата
        AutoRebuild.Rebuilt += s => { if (ReferenceEquals(s, Current)) RefreshResult(); };
    }

    internal LicensePanel License { get; }
    public object LicenseView => License;

    public string Version =>
        "v" + typeof(MainViewModel).Assembly.GetName().Version!.ToString(3);

    // ---- настройки -------------------------------------------------------

    public GradingSettings? Current
    {
        get => _current;
        set
        {
            // The handler is detached before the assignment so the old setup stops saving into the
            // drawing once it is no longer current.
            if (_current != null) _current.PropertyChanged -= OnSettingChanged;
            if (Set(ref _current, value))
            {
                if (_current != null) _current.PropertyChanged += OnSettingChanged;
                OnPropertyChanged(nameof(HasCurrent));
                RefreshResult();
            }
            else if (_current != null)
            {
                _current.PropertyChanged += OnSettingChanged;
            }
        }
    }

    public bool HasCurrent => Current != null;

    /// <summary>
    /// Read on each query, so commands gated on it follow document switches without a notification.
    /// </summary>
    public bool HasDocument =>
        Application.DocumentManager.MdiActiveDocument != null;

    private string? _documentName;

    public string? DocumentName
    {
        get => _documentName;
        private set => Set(ref _documentName, value);
    }

    public List<string> SurfaceStyles
    {
        get => _styles;
        private set => Set(ref _styles, value);
    }

    private List<string> _styles = new();

    // ---- статус ----------------------------------------------------------

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Only a real change triggers the requery; all command predicates include IsBusy.
            if (!Set(ref _busy, value)) return;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // ---- результат -------------------------------------------------------

    public bool HasResult => Current?.Result != null;

    /// <summary>
    /// Slopes are stored as fractions and shown in per mille: 0.004 and 0.025 become "4 – 25 ‰".
    /// NaN means no slope was computed and shows a dash.
    /// </summary>
    public string? SlopeText => HasResult && !double.IsNaN(Current!.Result!.MinSlope)
        ? string.Format(Ru, "{0:0.#} – {1:0.#} ‰", Current.Result.MinSlope * 1000, Current.Result.MaxSlope * 1000) : "—";

    public string? FillText => HasResult && Current!.Result!.MaxFill > 0
        ? string.Format(Ru, "до {0:0.00} м", Current.Result.MaxFill) : "нет";

    public string? CutText => HasResult && Current!.Result!.MaxCut > 0
        ? string.Format(Ru, "до {0:0.00} м", Current.Result.MaxCut) : "нет";

    public string? WallText => HasResult && Current!.Result!.WallLength > 0
        ? string.Format(Ru, "{0:0.#} м, до {1:0.00} м", Current.Result.WallLength, Current.Result.MaxWall) : "нет";

    public string? LengthsText => HasResult
        ? string.Format(Ru, "Откосы по границе: насыпь {0:0.#} м, выемка {1:0.#} м · "
          + "подпорные стенки {2} шт. · решёток {3}",
            Current!.Result!.FillLength, Current.Result.CutLength, Current.Result.Walls, Current.Result.Gratings)
        : null;

    /// <summary>
    /// Build time in seconds with one decimal, then the build timestamp in Russian day-month order.
    /// </summary>
    public string? InfoText => HasResult
        ? string.Format(Ru, "{0:0.0} с · {1:dd.MM.yyyy HH:mm}", Current!.Result!.Seconds, Current.Result.BuiltAt)
        : null;

    /// <summary>Кнопка при уже построенной в этой площадке поверхности
    /// работает как перестройка — и так и говорим.</summary>
    public string BuildText => HasResult ? "Перестроить" : "Построить поверхность";

    /// <summary>Есть ли проблемные места; заголовок списка сообщает их число
    /// и что они отмечены на чертеже красным.</summary>
    public bool HasProblems => Problems.Count > 0;

    public string ProblemsTitle => Problems.Count == 0
        ? "Проблемных мест нет"
        : $"Проблемные места ({Problems.Count}) — красным на чертеже";

    /// <summary>Заполняет список проблемных мест из последней постройки этой
    /// площадки: точки смещаются в мировые координаты, чтобы двойной щелчок вёл
    /// прямо к ним.</summary>
    private void RefreshResult()
    {
        Problems.Clear();
        // Only results cached by GradingService for this setup's Id fill the list; a setup loaded
        // without a build in this session shows no problems.
        if (Current is { } s && GradingService.Last.TryGetValue(s.Id, out var saved))
        {
            // Problem points are stored relative to origin; adding it gives world points, e.g.
            // local (5, 3) with origin (1000, 2000) becomes (1005, 2003, 0).
            var (result, origin) = saved;
            int n = 0;
            foreach (var p in result.Problems)
                Problems.Add(new ProblemItem
                {
                    Number = ++n, Text = p.Message,
                    At = new Point3d(p.At.X + origin.X, p.At.Y + origin.Y, 0),
                });
        }
        // All result-derived properties are computed getters, so each one is announced by name
        // here.
        foreach (var p in new[] { nameof(HasResult), nameof(SlopeText), nameof(FillText), nameof(CutText),
                     nameof(WallText), nameof(LengthsText), nameof(InfoText), nameof(HasProblems),
                     nameof(ProblemsTitle), nameof(BuildText) }) OnPropertyChanged(p);
        // Clear and Table depend on Current.Result, which changes outside any property setter, so
        // the commands are queried again.
        CommandManager.InvalidateRequerySuggested();
    }

    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PickBuildingsCommand { get; }
    public ICommand RemoveBuildingCommand { get; }
    public ICommand PickBoundaryCommand { get; }
    public ICommand AddForbiddenCommand { get; }
    public ICommand RemoveForbiddenCommand { get; }
    public ICommand BuildCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand TableCommand { get; }
    public ICommand ZoomCommand { get; }

    // ---- перезагрузка ----------------------------------------------------

    public void Reload()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // The list is emptied first, so with no open drawing the panel shows no setups and Current
        // becomes null.
        Setups.Clear();
        if (doc == null)
        {
            DocumentName = "Нет открытого чертежа";
            Current = null;
            return;
        }
        DocumentName = Path.GetFileName(doc.Name);
        try
        {
            // Surface style names are read only for the combo list; if reading fails, the list is
            // left empty rather than stopping the reload.
            using var t = doc.Database.TransactionManager.StartOpenCloseTransaction();
            SurfaceStyles = GradingService.SurfaceStyles(doc.Database, t).Select(x => x.Item1).ToList();
            t.Commit();
        }
        catch (System.Exception)
        {
            SurfaceStyles = new List<string>();
        }
        foreach (var s in Registry.Get(doc.Database)) Setups.Add(s);
        // A drawing without setups gets one default setup, registered in the drawing, so the panel
        // always has something to edit.
        if (Setups.Count == 0)
        {
            var s = new GradingSettings();
            Registry.Get(doc.Database).Add(s);
            Setups.Add(s);
        }
        Current = Setups[0];
        // Assigning a style goes through the setting's PropertyChanged, which Persist saves back
        // to the drawing.
        if (string.IsNullOrEmpty(Current.SurfaceStyle) && SurfaceStyles.Count > 0)
            Current.SurfaceStyle = SurfaceStyles[0];
        SetStatus(Current.Result == null
            ? "Выберите здания и границу участка, затем «Построить»"
            : "Площадка построена");
    }

    /// <summary>
    /// Fixed Russian culture, so decimal separators and date format in the summaries do not depend
    /// on the system locale.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private GradingSettings? _current;
    private string? _status;
    private bool _statusIsError;
    private bool _busy;

    /// <summary>
    /// Every property change of the current setup is saved immediately.
    /// </summary>
    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e) => Persist();

    /// <summary>
    /// Saves Current into the active drawing; a failure is reported in the status line in error
    /// colour, not thrown to the caller.
    /// </summary>
    private void Persist()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || Current == null) return;
        try
        {
            GradingService.Save(doc, Current);
        }
        catch (System.Exception e)
        {
            SetStatus("Настройки не сохранены в чертеже: " + e.Message, true);
        }
    }

    private void SetStatus(string text, bool error = false)
    {
        Status = text;
        StatusIsError = error;
    }

    /// <summary>
    /// Runs action against the drawing that was active when called. The panel is marked busy and
    /// shows the busy text until the action ends.
    /// </summary>
    private void Run(string busy, Action<Document> action)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        IsBusy = true;
        SetStatus(busy);
        // The action runs later, inside AutoCAD's command context, so it can prompt the user and
        // modify the database; this method returns before the action has run.
        Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
        {
            try
            {
                // Moves focus to the drawing so prompts receive keyboard input; a failure here is
                // ignored because it does not affect the action.
                try
                {
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                }
                catch
                {
                }
                // UserException carries a message meant for the user; cancelling a prompt gives a
                // neutral "cancelled" status; any other exception shows its message and writes the
                // full text to the command line.
                action(doc);
            }
            catch (UserException e)
            {
                SetStatus(e.Message, true);
            }
            catch (OperationCanceledException)
            {
                SetStatus("Отменено");
            }
            catch (System.Exception e)
            {
                SetStatus("Ошибка: " + e.Message, true);
                doc.Editor.WriteMessage("\nПроектная поверхность — ошибка:\n" + e);
            }
            finally
            {
                // Reset in finally so the commands become available again whatever the outcome.
                IsBusy = false;
            }
            // The action has already run synchronously, so a completed task is returned.
            return Task.CompletedTask;
        }, null);
    }

    // ---- площадки --------------------------------------------------------

    private void NewSetup()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Names are numbered by list size, so with two setups the new one is "Площадка 3"; the
        // numbers can repeat after a deletion.
        var s = new GradingSettings
        {
            Name = "Площадка " + (Setups.Count + 1),
            SurfaceName = "Проектная поверхность " + (Setups.Count + 1),
        };
        if (SurfaceStyles.Count > 0) s.SurfaceStyle = SurfaceStyles[0];
        Registry.Get(doc.Database).Add(s);
        Setups.Add(s);
        Current = s;
        SetStatus("Новая площадка — выберите здания и границу");
    }

    private void DeleteSetup()
    {
        // The setup is captured before the dialog because Current changes inside the action.
        var current = Current!;
        var answer = MessageBox.Show("Удалить площадку «" + current.Name + "» вместе с её поверхностью и графикой?",
            GradingService.Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        // Deletion removes the surface and graphics first, then the registry entry and the list
        // item; an empty list is refilled with a default setup so Current stays valid.
        Run("Удаление...", doc =>
        {
            GradingService.Delete(doc, current, deleteSurface: true);
            Registry.Get(doc.Database).Remove(current);
            Setups.Remove(current);
            if (Setups.Count == 0)
            {
                var s = new GradingSettings();
                Registry.Get(doc.Database).Add(s);
                Setups.Add(s);
            }
            Current = Setups[0];
            SetStatus("Площадка удалена");
        });
    }

    /// <summary>Добавляет к площадке замкнутые линии зданий; незамкнутые и уже
    /// выбранные (в том числе граница) пропускаются.</summary>
    private void PickBuildings()
    {
        var s = Current!;
        Run("Выберите линии зданий...", doc =>
        {
            var ed = doc.Editor;
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, CivilLines.DxfFilter),
            });
            var res = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nЗамкнутые характерные линии (или полилинии) по контуру зданий: ",
            }, filter);
            // Any status other than OK, including an empty selection, ends the command with a
            // cancelled status.
            if (res.Status != PromptStatus.OK) { SetStatus("Отменено"); return; }

            int added = 0;
            int skipped = 0;
            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in res.Value.GetObjectIds())
                {
                    var ent = t.GetObject(id, OpenMode.ForRead);
                    // Unsupported objects are dropped silently and are not counted among the
                    // skipped ones.
                    if (!CivilLines.IsSupported(ent)) continue;
                    var handle = ent.Handle.ToString();

                    // The points are read only to learn whether the line is closed.
                    CivilLines.Points(ent, t, out var closed);
                    // The comparison uses the handle string, so a line already in the list, or
                    // chosen as the boundary, is never added twice.
                    if (!closed || s.Buildings.Any(b => b.Handle == handle)
                        || s.Boundary?.Handle == handle)
                    {
                        skipped++;
                        continue;
                    }
                    s.Buildings.Add(new LineRef { Handle = handle, Name = CivilLines.Describe(ent) });
                    added++;
                }
                t.Commit();
            }
            Persist();
            var note = string.Format("Добавлено зданий: {0}", added) +
                       (skipped > 0 ? string.Format("; пропущено {0} (не замкнуты или уже в списке)", skipped) : "");
            SetStatus(note);
        });
    }

    /// <summary>Один замкнутый контур: характерная линия, 3D-полилиния или
    /// полилиния.</summary>
    private void PickBoundary()
    {
        var s = Current!;
        Run("Выберите линию границы участка...", doc =>
        {
            var ed = doc.Editor;
            var opts = new PromptEntityOptions("\nЗамкнутая характерная линия (или полилиния) границы участка: ");
            opts.SetRejectMessage("\nНужна характерная линия, 3D-полилиния или полилиния.");
            // The second argument is the exact-match flag: classes derived from FeatureLine are
            // accepted, while the two polyline types must match exactly.
            opts.AddAllowedClass(typeof(FeatureLine), false);
            opts.AddAllowedClass(typeof(Polyline3d), true);
            opts.AddAllowedClass(typeof(Polyline), true);

            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) { SetStatus("Отменено"); return; }

            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var ent = t.GetObject(res.ObjectId, OpenMode.ForRead);
                CivilLines.Points(ent, t, out var closed);
                if (!closed) throw new UserException("Линия границы не замкнута.");

                // есть в списке зданий, выбор перенёсся на границу — из списка уходит
                var handle = ent.Handle.ToString();
                var asBuilding = s.Buildings.FirstOrDefault(x => x.Handle == handle);
                if (asBuilding != null) s.Buildings.Remove(asBuilding);
                // Forbidden ranges are positions along the old contour, so they are dropped when a
                // different line becomes the boundary; picking the same line again keeps them.
                if (s.Boundary?.Handle != handle) s.Forbidden.Clear();

                s.Boundary = new LineRef { Handle = handle, Name = CivilLines.Describe(ent) };
                t.Commit();
            }

            Persist();
            SetStatus("Граница участка выбрана");
        });
    }

    /// <summary>Участок границы без откосов и стенок задаётся двумя точками на
    /// чертеже; выбранная часть контура подсвечивается, и её можно сменить на
    /// другую часть до подтверждения.</summary>
    private void AddForbidden()
    {
        var s = Current!;
        Run("Укажите начало и конец участка границы...", doc =>
        {
            var ed = doc.Editor;
            var points = GradingService.BoundaryPoints(doc.Database, s)
                         ?? throw new UserException("Линия границы не найдена.");
            // Positions on the boundary are handled as distances along the closed contour, from 0
            // up to total.
            var total = CivilLines.Length(points);

            var p0 = ed.GetPoint("\nНачало участка границы без откосов и стенок: ");
            if (p0.Status != PromptStatus.OK) { SetStatus("Отменено"); return; }
            // The picked point is converted from the user coordinate system to world coordinates
            // before it is projected onto the contour.
            var a = CivilLines.ArcAt(points, p0.Value.TransformBy(ed.CurrentUserCoordinateSystem), out _);

            var p1 = ed.GetPoint("\nКонец участка: ");
            if (p1.Status != PromptStatus.OK) { SetStatus("Отменено"); return; }
            var b = CivilLines.ArcAt(points, p1.Value.TransformBy(ed.CurrentUserCoordinateSystem), out _);

            // по умолчанию берётся более короткая часть контура
            var forward = b >= a ? b - a : b + total - a;
            // The range runs from a to b in contour direction, wrapping through the start. With
            // total 100, a = 10 and b = 80 give forward 70 > 50, so the ends swap and the range
            // covers 80 to 10, which is 30 long.
            if (forward > total / 2) (a, b) = (b, a);

            // принимает, пока не выделена та часть, что задумана
            while (true)
            {
                // Each pass draws the current range as a thick magenta transient polyline;
                // "Другая" swaps the ends, which selects the complementary part.
                var part = CivilLines.Part(points, a, b);
                var mark = new Polyline();
                for (int i = 0; i < part.Count; i++) mark.AddVertexAt(i, new Point2d(part[i].X, part[i].Y), 0, 0.8, 0.8);
                mark.ColorIndex = 6;
                var tm = TransientManager.CurrentTransientManager;
                // The highlight is drawn on top of everything and is never added to the database.
                tm.AddTransient(mark, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                try
                {
                    var kw = new PromptKeywordOptions("\nУчасток выделен. [Принять/Другая часть] <Принять>: ", "Принять Другая") { AllowNone = true };
                    var res = ed.GetKeywords(kw);
                    if (res.Status == PromptStatus.Cancel) { SetStatus("Отменено"); return; }
                    // Enter (None) and "Принять" both accept; only an explicit cancel leaves
                    // without adding the range.
                    if (res.Status == PromptStatus.OK && res.StringResult == "Другая") (a, b) = (b, a);
                    else break;
                }
                finally
                {
                    // Runs on accept, on swap and on cancel, so no highlight is left on screen.
                    tm.EraseTransient(mark, new IntegerCollection());
                    mark.Dispose();
                }
            }

            // Ends are rounded to three decimals; S0 may be greater than S1 when the range passes
            // the contour start.
            s.Forbidden.Add(new ForbiddenRange
            {
                S0 = Math.Round(a, 3),
                S1 = Math.Round(b, 3),
            });
            GradingService.RedrawForbidden(doc, s);
            SetStatus("Участок без откосов и стенок добавлен" + (s.Result != null ? " — перестройте поверхность" : ""));
        });
    }

    /// <summary>Убранный участок сразу перерисовывается на чертеже — без
    /// перестройки поверхности.</summary>
    private void RedrawForbidden()
    {
        var s = Current!;
        Run("...", doc =>
        {
            GradingService.RedrawForbidden(doc, s);
            SetStatus("Участок убран" + (s.Result != null ? " — перестройте поверхность" : ""));
        });
    }

    private void Build()
    {
        var s = Current!;
        Run("Построение...", doc =>
        {
            // Build fills s.Result, which the status line below reads; RefreshResult turns the
            // cached problems into list rows.
            GradingService.Build(doc, s);
            // проблемы — в статус: иначе они остаются только в истории команды
            RefreshResult();
            SetStatus(s.Result!.Problems > 0
                ? string.Format("Построено. Проблемных мест: {0} — см. список", s.Result.Problems)
                : "Построено");
        });
    }

    private void Clear()
    {
        var s = Current!;
        Run("Очистка...", doc =>
        {
            GradingService.Delete(doc, s, deleteSurface: false);
            // Only graphics are deleted; the surface itself remains.
            s.Result = null;               // графика удалена — результат сбрасываем…
            GradingService.Save(doc, s);   // …и в чертеже
            RefreshResult();
            SetStatus("Графика удалена; поверхность осталась");
        });
    }

    /// <summary>Вставляет ведомость подпорных стенок; она обновляется при
    /// перестроении.</summary>
    private void InsertTable()
    {
        var s = Current!;
        Run("Укажите точку вставки ведомости...", doc =>
        {
            var res = doc.Editor.GetPoint("\nТочка вставки ведомости подпорных стенок: ");
            if (res.Status != PromptStatus.OK) { SetStatus("Отменено"); return; }
            // ведомость без построения пуста — сначала строим, потом вставляем
            if (!GradingService.Last.ContainsKey(s.Id))
                GradingService.Build(doc, s);
            // The insertion point is converted from the user coordinate system to world
            // coordinates.
            var p = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            GradingService.InsertWallTable(doc, s, p);
            SetStatus("Ведомость вставлена — обновляется при перестроении");
        });
    }

    /// <summary>Центрирует вид на проблемном месте с постоянной высотой вида,
    /// сохраняя пропорции окна.</summary>
    private void Zoom(Point3d at)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            using (doc.LockDocument())
            {
                var view = doc.Editor.GetCurrentView();
                const double zoom = 40;  // чуть с запасом вокруг проблемного места
                // The height is fixed at 40 drawing units and the width keeps the window's aspect:
                // a 200×100 view gives width 80. The 1e-9 floor prevents division by zero.
                var width = zoom * view.Width / Math.Max(view.Height, 1e-9);
                // в координатах вида
                var viewMatrix = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                                 * Matrix3d.Displacement(view.Target - Point3d.Origin)
                                 * Matrix3d.PlaneToWorld(view.ViewDirection);
                // The view matrix maps view coordinates to world, so its inverse brings the world
                // point into the view plane, where CenterPoint is measured.
                var toView = viewMatrix.Inverse();
                var inView = at.TransformBy(toView);
                // Only X and Y of the transformed point are used; the view target and direction
                // stay unchanged.
                view.CenterPoint = new Point2d(inView.X, inView.Y);
                view.Height = zoom;
                view.Width = width;
                doc.Editor.SetCurrentView(view);
            }
        }
        catch (System.Exception)
        {
        }
    }
}
