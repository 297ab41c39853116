using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;
using Grading.Civil.Model;
using Grading.Civil.Services;

namespace Grading.Civil.UI
{
    /// <summary>The palette view; its data context is the view model.</summary>
    public partial class MainPalette : UserControl
    {
        /// <summary>Replaces the first merged dictionary with the dark or light theme.</summary>
        public void ApplyTheme(bool dark)
        {
            // The assembly name in the pack path must match the built assembly.
            var uri = new Uri($"/Grading.Civil;component/UI/Themes/{(dark ? "Dark" : "Light")}.xaml", UriKind.Relative);
            // Only index 0 is swapped, so the theme dictionary must be declared first and the
            // others are kept.
            Resources.MergedDictionaries[0] = (ResourceDictionary)System.Windows.Application.LoadComponent(uri);
        }
        static MainPalette()
        {
            // Touching the pack scheme registers it before the XAML resource URIs are resolved.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
        }

        public MainPalette(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }

    /// <summary>A numbered problem row for the palette list, placed at a drawing point.</summary>
    public sealed class ProblemItem
    {
        public int Number { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// For example, Number 3 gives "!3".
        /// </summary>
        public string Caption => "!" + Number;
        public Point3d At { get; set; }
    }
}
