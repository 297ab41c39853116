using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CivilKit.Shared.Ribbon
{
    /// <summary>Общая вкладка CivilKit на ленте: по панели на раздел, в ней кнопки команд.</summary>
    public static class CivilKitRibbon
    {
        const string TabId = "CIVILKIT_TAB";

        /// <summary>Разделы вкладки (заголовки панелей).</summary>
        public static class Sections
        {
            public const string Grading = "Поверхности";
        }

        /// <summary>Описание кнопки: команда, подписи, подсказка и значки.</summary>
        public sealed class ButtonSpec
        {
            public string Id = "", Text = "", Command = "";
            public string? ToolTipTitle, ToolTip, ToolTipExpanded;
            public ImageSource? Image16, Image32;
            public bool Large;
        }

        // Кнопки, ждущие появления ленты.
        static readonly List<(string Section, ButtonSpec[] Buttons)> Pending = new List<(string, ButtonSpec[])>();

        public static void Register(string section, ButtonSpec[] buttons)
        {
            if (ComponentManager.Ribbon != null) { Add(ComponentManager.Ribbon, section, buttons); return; }
            // Ленты ещё нет (загрузка при старте): кнопки добавятся, когда она появится.
            if (Pending.Count == 0) ComponentManager.ItemInitialized += OnItemInitialized;
            Pending.Add((section, buttons));
        }

        static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            // This event fires for every ribbon item. Until the ribbon exists, the handler stays
            // attached and the buttons keep waiting.
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItemInitialized;
            // Queued sections are added in registration order, and only then is the queue cleared.
            foreach (var p in Pending) Add(ComponentManager.Ribbon, p.Section, p.Buttons);
            Pending.Clear();
        }

        static void Add(RibbonControl ribbon, string section, ButtonSpec[] buttons)
        {
            var tab = ribbon.FindTab(TabId);
            if (tab == null)
            {
                // The tab is created once and shared by all sections.
                tab = new RibbonTab { Id = TabId, Title = "CivilKit" };
                ribbon.Tabs.Add(tab);
            }
            // There is one panel per section title. "Поверхности" gives the panel id
            // CIVILKIT_TAB_Поверхности, which every caller of that section shares.
            string panelId = TabId + "_" + section;
            var panel = tab.Panels.FirstOrDefault(p => p.Source?.Id == panelId);
            if (panel == null)
            {
                panel = new RibbonPanel { Source = new RibbonPanelSource { Id = panelId, Title = section } };
                tab.Panels.Add(panel);
            }
            foreach (var b in buttons)
            {
                // Повторная регистрация (NETLOAD ещё раз) кнопку не дублирует.
                if (panel.Source.Items.Any(i => i.Id == b.Id)) continue;
                panel.Source.Items.Add(new RibbonButton
                {
                    Id = b.Id, Text = b.Text, ShowText = true, ShowImage = true,
                    Image = b.Image16, LargeImage = b.Image32,
                    Size = b.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                    Orientation = b.Large ? Orientation.Vertical : Orientation.Horizontal,
                    CommandHandler = new RunCommand(), CommandParameter = b.Command,
                    ToolTip = new RibbonToolTip { Title = b.ToolTipTitle, Content = b.ToolTip, ExpandedContent = b.ToolTipExpanded }
                });
            }
        }

        /// <summary>Запускает команду кнопки в активном документе.</summary>
        sealed class RunCommand : ICommand
        {
            /// <summary>
            /// The command is always enabled. The event is never raised, so subscriptions are
            /// dropped.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;

            /// <summary>
            /// Nothing happens when no document is active.
            /// </summary>
            public void Execute(object? parameter)
            {
                // Два ESC прерывают текущую команду, пробел завершает ввод имени.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("\x03\x03" + parameter + " ", true, false, true);
            }
        }
    }
}
