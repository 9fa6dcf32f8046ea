/*
 * Enums for the main window's navigation targets and the columns a list can be sorted by.
 */
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;

namespace MboxToPDF.ViewModels
{
    public enum NavigationTarget { Convert, License, About, Logs, Settings }

    public enum SortColumn { Date, From, Subject }
}
