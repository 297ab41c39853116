using System;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Grading.Civil.Services;

namespace Grading.Civil.UI
{
    // Палитра рисуется внутри visual-ленты AutoCAD (Sketcher), а не во WinForms-форме:
    // WindowsFormsHost сам по себе признаёт окно ресайзнутым по его -32000,-32000 и
    // нативное окно съезжает наружу — палитра вела себя как полноэкранное окно. Визуальный
    // хост внутри ленты/палитры таких артефактов не даёт.
    internal static class PaletteHost
    {
        /// <summary>
        /// This GUID must stay fixed: AutoCAD stores the palette set's size, position and dock
        /// state under it, so a new GUID loses the saved layout.
        /// </summary>
        static readonly Guid PaletteGuid = new Guid("5E2A7C41-9B3D-4F18-8C6E-2D7A1B9F4E63");
        static PaletteSet? _set;
        static MainPalette? _view;
        static MainViewModel? _vm;

        public static void Show()
        {
            // Captured before Create so sizing runs only on the first Show in the session. Later
            // shows keep the size the set restored or the user chose.
            bool first = _set == null;
            if (first) Create();
            _set!.Visible = true;
            // Runs after Visible is set, so it reads the Dock and Size the set has once shown.
            if (first) EnsureSize();
            // Reloads on every Show, so a reopened palette lists the active document's surfaces.
            _vm!.Reload();
        }

        // При самом первом открытии (когда восстановить прошлые габариты неоткуда) ставим
        // осмысленный размер. Если палитра в плавающем режиме — она прямоугольная, делаем её
        // компактной колонкой от правого края в пределах экрана; у закреплённой по стороне
        // только доводим ширину до минимальной. На переоткрытия не раздуваем — берём размер,
        // сохранённый палитрой.
        static void EnsureSize()
        {
            try
            {
                var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                int minW = 380;
                // Высота рабочей области с запасом под заголовок и док-панель, но не ниже 640.
                int h = Math.Max(640, wa.Height - 120);
                if (_set!.Dock == DockSides.None)
                {
                    // Example: working area 1040 high gives h = 920. A floating palette is resized
                    // if narrower than 380 or shorter than 736.
                    if (_set.Size.Width < minW || _set.Size.Height < h * 0.8)
                    {
                        int w = Math.Max(_set.Size.Width, minW);
                        _set.Size = new System.Drawing.Size(w, h);
                        // Example: right edge 1920 and w 380 place the left edge at 1500, 40 px
                        // inside the screen edge.
                        _set.Location = new System.Drawing.Point(wa.Right - w - 40, wa.Top + 60);
                    }
                }
                else if (_set.Size.Width < minW)
                {
                    _set.Size = new System.Drawing.Size(minW, _set.Size.Height);
                }
            }
            catch (Exception) { }
        }

        static void Create()
        {
            // The view takes the view model, and ApplyTheme needs _view, so this order is
            // required.
            _vm = new MainViewModel();
            _view = new MainPalette(_vm);
            _set = new PaletteSet("Проектная поверхность", PaletteGuid)
            {
                Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
                MinimumSize = new System.Drawing.Size(320, 400),
                DockEnabled = DockSides.Left | DockSides.Right
            };
            _set.AddVisual("Проектная поверхность", _view);
            ApplyTheme();
            // При смене темы без вмешательства плагина AutoCAD сам перерисовывает только
            // нативные панели — наши WPF-кисти (GradingTheme) остаются прежними.
            Application.SystemVariableChanged += (s, e) =>
            {
                if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                    ApplyTheme();
            };
            // Смена или закрытие документа — перечитываем список проектных поверхностей
            // активного документа. Пересоздавать PaletteSet не нужно — набор независим
            // от документа, — только данные.
            Application.DocumentManager.DocumentActivated += (s, e) =>
            {
                // A hidden palette is not reloaded here because Show reloads it anyway.
                if (_set!.Visible) _vm!.Reload();
            };
            Application.DocumentManager.DocumentDestroyed += (s, e) =>
            {
                // After the last document closes no activation follows, so the list is refreshed
                // here to empty it.
                if (Application.DocumentManager.Count == 0) _vm!.Reload();
            };
        }

        // COLORTHEME 0 — «Тёмная», 1 — «Светлая».
        static void ApplyTheme()
        {
            bool dark;
            // Any failure reading the variable falls back to the dark theme.
            try { dark = Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0; }
            catch { dark = true; }
            _view!.ApplyTheme(dark);
        }
    }
}
