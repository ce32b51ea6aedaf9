namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>What the progress overlay is showing: a calculation or an upload to the shop.</summary>
public enum ProgressMode
{
  Calculation,
  Upload,
}
