/*
 * Wraps one ServerInfo for the list, adding a selection flag that the list toggles and a flag
 * image found from the server's geo id.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenroRia.Core.Models;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// A row of the server list.
/// </summary>
public partial class VpnServerListItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public VpnServerListItem(ServerInfo server)
    {
        Server = server;
    }

    public ServerInfo Server { get; }

    /// <summary>
    /// For example, an Id of "uk" or "UK-lon" becomes "uk" after the split and lower-casing, then
    /// "gb", giving …/w40/gb.png.
    /// </summary>
    public string FlagUrl => $"https://flagcdn.com/w40/{GeoNormalizer.ToAlpha2Lower(Server.Id)}.png";

    public BitmapImage? FlagBitmap => FlagBitmapLoader.GetOrCreate(FlagUrl);
}
