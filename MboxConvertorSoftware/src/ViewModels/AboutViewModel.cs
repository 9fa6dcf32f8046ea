/*
 * Provides fixed product details for an About screen, plus three commands that open the stored
 * website, help and purchase addresses in the system's default handler.
 */
using System;
using System.Diagnostics;
using MboxConvertorSoftware.ViewModels.Base;

namespace MboxConvertorSoftware.ViewModels;

public class AboutViewModel : ViewModelBase
{
    // ── App info ──
    public string AppName { get; } = "Mbox Convertor Software";
    public string Version { get; } = "3.0.0";
    public string Edition { get; } = "Professional Edition";
    /// <summary>
    /// The year comes from DateTime.Now when the instance is created.
    /// </summary>
    public string Copyright { get; } =
        $"Copyright © {DateTime.Now.Year} Norvera Infotech Pvt.Lmt. All Rights Reserved.";
    public string Website { get; } = "https://selnoto.example/software/mbox-converter-software";
    public string HelpUrl { get; } = "https://selnoto.example/support";
    public string BuyUrl { get; } = "https://selnoto.example/buy/mbox-converter-software";

    public string Description { get; } =
        "Mbox Convertor Software is a professional tool by SelnoTo that converts MBOX email files to PDF with ease. " +
        "Supports Gmail, Thunderbird, Apple Mail, and all major MBOX formats — 100% offline, no data ever leaves your device.";

    // ── Commands ──
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenHelpCommand { get; }
    public RelayCommand OpenBuyCommand { get; }

    public AboutViewModel()
    {
        // Auto-property initializers run before this body, so each address is already set when the
        // commands are built.
        OpenWebsiteCommand = new RelayCommand(() => OpenUrl(Website));
        OpenHelpCommand = new RelayCommand(() => OpenUrl(HelpUrl));
        OpenBuyCommand = new RelayCommand(() => OpenUrl(BuyUrl));
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the address with its registered handler instead of
        // running it as a program; any exception is swallowed, so a failure shows nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* silent fail */ }
    }
}
