/*
 * Supplies fixed, read-only text for an About view and three commands, each of which opens one of
 * the view model's stored web addresses through the operating system's default handler. All values
 * are set once when the instance is created.
 */
using System;
using System.Diagnostics;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public string AppName   { get; } = "SelnoTo MBOX To PDF Converter";
        public string Version   { get; } = "3.0.0";
        public string Edition   { get; } = "Professional Edition";
        /// <summary>
        /// The year comes from the local clock at construction, so an instance created in 2025
        /// shows 2025 for its whole lifetime.
        /// </summary>
        public string Copyright { get; } = $"Copyright © {DateTime.Now.Year} Norvera Infotech Pvt.Lmt. All Rights Reserved.";
        public string Website   { get; } = "https://selnoto.com/software/mbox-to-pdf";
        public string HelpUrl   { get; } = "https://selnoto.com/support";
        public string BuyUrl    { get; } = "https://selnoto.com/buy/mbox-to-pdf";
        public string Description { get; } =
            "MBOX to PDF Converter is a professional tool by SelnoTo that converts " +
            "MBOX email files to PDF with ease. Supports Gmail, Thunderbird, Apple Mail, " +
            "and all major MBOX formats — 100% offline, no data ever leaves your device.";

        public RelayCommand OpenWebsiteCommand { get; }
        public RelayCommand OpenHelpCommand    { get; }
        public RelayCommand OpenBuyCommand     { get; }

        public AboutViewModel()
        {
            OpenWebsiteCommand = new RelayCommand(() => OpenUrl(Website), null);
            OpenHelpCommand    = new RelayCommand(() => OpenUrl(HelpUrl), null);
            OpenBuyCommand     = new RelayCommand(() => OpenUrl(BuyUrl), null);
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the address instead of treating it as an
            // executable; the empty catch ignores any failure, so a click never raises an error.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
