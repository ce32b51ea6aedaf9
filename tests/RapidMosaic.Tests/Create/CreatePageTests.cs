using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using RapidMosaic.Tests.App;
using RapidMosaic.Tests.Driver;
using SkiaSharp;

namespace RapidMosaic.Tests.Create;

/// <summary>
/// The Create page in the main window, joined to the tab manager as the app joins it.
/// </summary>
[Collection("Global")]
public class CreatePageTests : IDisposable
{
	private readonly string root = Directory.CreateTempSubdirectory("rm-create-").FullName;
	private readonly RecordingMessageBox messageBox = new();

	public CreatePageTests()
	{
		MosaicDefines.AppDataFolderOverride = Path.Combine(root, "appdata");
		Directory.CreateDirectory(MosaicDefines.AppDataFolderOverride);
	}

	public void Dispose()
	{
		MosaicDefines.AppDataFolderOverride = null;
		try { Directory.Delete(root, true); } catch (IOException) { }
	}

	[Fact]
	public Task Start_WithoutMotif_ShowsTheMessage_AndStartsNothing() => RunOnPage((main, window, page) =>
	{
		page.SetSourceFolders(new[] { PhotoFolder("photos", 3) });
		page.OutputPath = Path.Combine(root, "out.rap");

		page.StartMosaicCommand.Execute(null);

		var shown = Assert.Single(messageBox.Shown);
		Assert.Equal(LocalizationService.Instance.GetString("Rapid.TabManager", "msgInputPictureNotGiven"), shown.Text);
		Assert.False(main.IsProgressDialogOpen);
		Assert.True(main.IsCreateActive);
	});

	[Fact]
	public Task RotateRight_TurnsTheCropWithThePicture() => RunOnPage((main, window, page) =>
	{
		page.InputImagePath = Motif(90, 60);
		Assert.True(page.IsLandscapeFormat);
		Assert.True(page.CropRegion.Width > page.CropRegion.Height);

		page.RotateRightCommand.Execute(null);
		PumpUntil(() => page.ImageSize == new Size(60, 90) && !page.IsPreviewBusy);

		Assert.Equal(90, page.RotateAngle);
		Assert.True(page.IsPortraitFormat);
		Assert.True(page.CropRegion.Height > page.CropRegion.Width);
		Assert.True(page.CropRegion.Bottom <= 90 && page.CropRegion.Right <= 60);
	});

	[Fact]
	public Task AddingAFolder_ShowsItsPhotoCount() => RunOnPage((main, window, page) =>
	{
		page.SetSourceFolders(new[] { PhotoFolder("holiday", 3) });
		PumpUntil(() => page.SourceFolders[0].ImageCount != null);

		var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
		Assert.Contains("holiday", texts);
		Assert.Contains("3 pictures", texts);
		Assert.Contains("1 folder · 3 pictures", texts);
	});

	[Fact]
	public Task FullStart_HandsTheTabManagerTheChosenCropRotationAndFolders() => RunOnPage((main, window, page) =>
	{
		ProgramConfig config = main.TabManager.ProgramConfig;
		// Small calculation: one classic tile size, no other variants.
		config.ClassicMosaic.DoCreate = true;
		config.ClassicMosaic.TileSizes = new DoubleArray(3);
		config.ParquetMosaic.DoCreate = false;
		config.DetailMosaic.DoCreate = false;
		config.ChaosMosaic.DoCreate = false;

		// The smallest 2:3 print size of the list.
		page.SelectedPrintSizeOption = page.PrintSizeOptions.Where(o => o.PrintSize != null)
			.OrderBy(o => o.PrintSize!.Width * o.PrintSize.Height)
			.First(o => Math.Abs(Math.Max(o.PrintSize!.AspectRatio, 1 / o.PrintSize.AspectRatio) - 1.5) < 0.01);
		page.InputImagePath = Motif(90, 60);
		page.RotateRightCommand.Execute(null);
		PumpUntil(() => page.ImageSize == new Size(60, 90) && !page.IsPreviewBusy);
		page.CropScale = 0.5;
		page.SetCropOffset(0, -100);
		string[] folders = { PhotoFolder("first", 4), PhotoFolder("second", 3) };
		page.SetSourceFolders(folders);
		PumpUntil(() => page.SourceFolders.All(f => f.ImageCount != null));
		page.OutputPath = Path.Combine(root, "mosaic.rap");
		Rect crop = page.CropRegion;

		page.StartMosaicCommand.Execute(null);

		Assert.Empty(messageBox.Shown);
		Assert.True(main.IsProgressDialogOpen);
		Assert.Equal(page.InputImagePath, config.InputPath);
		Assert.Equal(90f, config.RotateAngle);
		Assert.Equal(SKRectI.Create((int)crop.X, (int)crop.Y, (int)crop.Width, (int)crop.Height), config.CropRect);
		// Half of the largest 2:3 crop, the whole 60 x 90 picture (less rounding), moved up to the top edge.
		Assert.Equal((15, 0, 30), (config.CropRect.Left, config.CropRect.Top, config.CropRect.Width));
		Assert.InRange(config.CropRect.Height, 44, 45);
		Assert.Equal(folders, config.SearchPaths);

		PumpUntil(() => main.IsViewerActive, TimeSpan.FromMinutes(1));
		Assert.True(File.Exists(page.OutputPath));
	});

	/// <summary>
	/// Joins the pages and the tab manager as the main window does when it opens, shows the Create
	/// page in a window and runs the test on the UI thread, with a message box that records.
	/// </summary>
	private async Task RunOnPage(Action<MainWindowViewModel, Window, CreateViewModel> test)
	{
		await HeadlessApp.Session.Dispatch(() =>
		{
			// On the UI thread, as the pages of earlier tests follow a language change.
			LocalizationService.Instance.ActiveLanguage = "en";
			var main = new MainWindowViewModel();
			// The pages are registered once per process; another test may have put others in their place.
			DependencyResolver resolver = DependencyResolver.Instance;
			foreach ((Type type, object page) in new (Type, object)[]
			{
				(typeof(CreateViewModel), main.Create), (typeof(ITabPageCreate), main.Create), (typeof(ITabPageWelcome), main.Create),
				(typeof(ProgressViewModel), main.Progress), (typeof(ITabPageProgress), main.Progress),
				(typeof(ViewerViewModel), main.Viewer), (typeof(ITabPageView), main.Viewer),
				(typeof(ConfigViewModel), main.Config), (typeof(ITabPageSetup), main.Config),
			})
				resolver.RegisterObject(type, page, InstanceScope.SingleInstancePerApplication);
			resolver.RegisterObject(typeof(IMessageBox), messageBox, InstanceScope.SingleInstancePerApplication);

			var view = new CreateView();
			var window = new Window { Content = view, Width = 1200, Height = 800 };
			try
			{
				window.Show();
				main.TabManager.RegisterComponents(new PageContainer(page => main.ShowPage(page)), new NoOpTabButton(),
					main.CreateStep, main.ViewerStep, main.SettingsNav, main.ProgressNav);
				main.TabManager.Initialize();
				Dispatcher.UIThread.RunJobs();
				Assert.True(main.IsCreateActive);
				test(main, window, Assert.IsType<CreateViewModel>(view.DataContext));
			}
			finally
			{
				window.Close();
				// The page follows language changes that later tests make on other threads; without
				// its data context no control of the closed window follows it.
				view.DataContext = null;
				resolver.RegisterObject(typeof(IMessageBox), main.MessageBox, InstanceScope.SingleInstancePerApplication);
			}
		}, CancellationToken.None);
	}

	/// <summary>Runs the UI thread's work until the condition holds; the page loads and counts on workers.</summary>
	private static void PumpUntil(Func<bool> condition, TimeSpan? timeout = null)
	{
		DateTime end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < end, "Timed out waiting for the page.");
			Thread.Sleep(10);
			Dispatcher.UIThread.RunJobs();
		}
	}

	private string Motif(int width, int height)
	{
		string fileName = Path.Combine(root, "motif.jpg");
		SavePicture(fileName, width, height, SKColors.Navy, SKColors.Gold);
		return fileName;
	}

	private string PhotoFolder(string name, int count)
	{
		string folder = Path.Combine(root, name);
		Directory.CreateDirectory(folder);
		SKColor[] colors = { SKColors.Red, SKColors.Green, SKColors.Blue, SKColors.Yellow, SKColors.Cyan };
		for (int i = 0; i < count; i++)
			SavePicture(Path.Combine(folder, $"photo{i}.jpg"), i % 2 == 0 ? 40 : 30, i % 2 == 0 ? 30 : 40, colors[i % colors.Length], colors[(i + 2) % colors.Length]);
		return folder;
	}

	private static void SavePicture(string fileName, int width, int height, SKColor left, SKColor right)
	{
		using SKBitmap bitmap = new SKBitmap(width, height);
		using (SKCanvas canvas = new SKCanvas(bitmap))
		{
			canvas.Clear(left);
			using SKPaint paint = new SKPaint { Color = right };
			canvas.DrawRect(width / 2, 0, width - width / 2, height, paint);
		}
		using FileStream stream = File.Create(fileName);
		bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, 90);
	}
}
