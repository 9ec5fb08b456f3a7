/*
 * Defines one awaitable loading operation shared by pages.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Vertrag für seitenspezifische Ladevorgänge.
/// </summary>
public interface ISeite
{
    /// <summary>
    /// Returns a Task, so callers can await it to know loading has finished.
    /// </summary>
    Task LadenAsync();
}
