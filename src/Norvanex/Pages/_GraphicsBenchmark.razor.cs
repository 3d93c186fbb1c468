/*
 * Shows a full-screen graphics benchmark page at /graphics-benchmark, with a control bar above a
 * canvas, and hands all drawing and FPS measurement to a JavaScript module. The module is imported
 * after the first render; until that finishes, Start and Stop do nothing. Start sends the chosen
 * renderer, the curve count and three element ids to the module's initialize, then calls start.
 * The _isRunning flag chooses between the Start and Stop buttons and locks both selects during a
 * run. Exit stops a running benchmark and then navigates to "/". Disposal destroys the benchmark
 * and releases the module reference.
 */
using System;
using System.Threading.Tasks;
using Deku.Services;
using Norvanex.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Venus;

namespace Norvanex.Pages;

[Route("/graphics-benchmark")]
public class GraphicsBenchmarkPage : VenusComponentBase, IAsyncDisposable
{
	/// <summary>
	/// Accessor used to obtain the WindowTabManager for the current circuit.
	/// Injected by Blazor DI.
	/// </summary>
	[Inject]
	private IWindowTabManagerAccessor WindowTabManagerAccessor { get; set; }

	[Inject]
	private IJSRuntime JSRuntime { get; set; }

	/// <summary>
	/// Renderer key passed to the JS initialize call; "canvas2d" is the only option the select
	/// offers.
	/// </summary>
	private string _selectedRenderer = "canvas2d";
	/// <summary>
	/// Curve count passed to initialize; the default of 1000 matches an option value, so the select
	/// shows "1,000" on first render.
	/// </summary>
	private int _selectedCurveCount = 1000;
	/// <summary>
	/// While true, both selects are disabled and the Stop button replaces Start, so settings cannot
	/// change during a run.
	/// </summary>
	private bool _isRunning = false;
	
	// Reference to the JS module
	private IJSObjectReference _benchmarkModule;

	/// <summary>
	/// Sequence numbers are fixed constants. The Start and Stop branches use separate ranges (56–59
	/// and 60–63), so the diff replaces the button instead of patching one element's handler.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<style>\n\t.benchmark-page {\n\t\tdisplay: flex;\n\t\tflex-direction: column;\n\t\twidth: 100%;\n\t\theight: 100vh;\n\t\tbackground-color: #000;\n\t\toverflow: hidden;\n\t}\n\n\t.controls-row {\n\t\tdisplay: flex;\n\t\tflex-direction: row;\n\t\talign-items: center;\n\t\tgap: 16px;\n\t\tpadding: 12px 16px;\n\t\tbackground-color: #1a1a1a;\n\t\tborder-bottom: 1px solid #333;\n\t\tflex-shrink: 0;\n\t}\n\n\t.control-group {\n\t\tdisplay: flex;\n\t\tflex-direction: row;\n\t\talign-items: center;\n\t\tgap: 8px;\n\t}\n\n\t.control-label {\n\t\tcolor: #ccc;\n\t\tfont-size: 14px;\n\t}\n\n\t.control-select {\n\t\tpadding: 6px 12px;\n\t\tfont-size: 14px;\n\t\tbackground-color: #333;\n\t\tcolor: #fff;\n\t\tborder: 1px solid #555;\n\t\tborder-radius: 4px;\n\t\tcursor: pointer;\n\t}\n\n\t@media (hover: hover) {\n\t\t.control-select:hover {\n\t\t\tborder-color: #777;\n\t\t}\n\t}\n\n\t.control-button {\n\t\tpadding: 6px 16px;\n\t\tfont-size: 14px;\n\t\tbackground-color: #2563eb;\n\t\tcolor: #fff;\n\t\tborder: none;\n\t\tborder-radius: 4px;\n\t\tcursor: pointer;\n\t\ttransition: background-color 0.2s;\n\t}\n\n\t@media (hover: hover) {\n\t\t.control-button:hover {\n\t\t\tbackground-color: #1d4ed8;\n\t\t}\n\t}\n\n\t.control-button:disabled {\n\t\tbackground-color: #555;\n\t\tcursor: not-allowed;\n\t}\n\n\t.control-button.stop {\n\t\tbackground-color: #dc2626;\n\t}\n\n\t@media (hover: hover) {\n\t\t.control-button.stop:hover {\n\t\t\tbackground-color: #b91c1c;\n\t\t}\n\t}\n\n\t.control-button.exit {\n\t\tbackground-color: #6b7280;\n\t}\n\n\t@media (hover: hover) {\n\t\t.control-button.exit:hover {\n\t\t\tbackground-color: #4b5563;\n\t\t}\n\t}\n\n\t.fps-display {\n\t\tcolor: #22c55e;\n\t\tfont-size: 18px;\n\t\tfont-weight: bold;\n\t\tfont-family: monospace;\n\t\tmin-width: 120px;\n\t}\n\n\t.info-display {\n\t\tcolor: #888;\n\t\tfont-size: 14px;\n\t\tfont-family: monospace;\n\t\tmargin-left: auto;\n\t}\n\n\t.canvas-container {\n\t\tflex: 1;\n\t\tposition: relative;\n\t\toverflow: hidden;\n\t}\n\n\t.benchmark-canvas {\n\t\tposition: absolute;\n\t\ttop: 0;\n\t\tleft: 0;\n\t\twidth: 100%;\n\t\theight: 100%;\n\t}\n</style>\n\n");

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "benchmark-page");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "controls-row");

		// Renderer selection
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "control-group");
		builder.AddMarkupContent(7, "<span class=\"control-label\">Renderer:</span>\n\t\t\t");
		builder.OpenElement(8, "select");
		builder.AddAttribute(9, "class", "control-select");
		builder.AddAttribute(10, "disabled", _isRunning);
		// Together with the onchange binder and SetUpdatesAttributeName, this forms a two-way
		// binding: choosing an option writes its string value into _selectedRenderer.
		builder.AddAttribute(11, "value", BindConverter.FormatValue(_selectedRenderer));
		builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _selectedRenderer = value, _selectedRenderer));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(13, "option");
		builder.AddAttribute(14, "value", "canvas2d");
		builder.AddContent(15, "Canvas 2D");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(16, "\n\n\t\t");

		// Curve count selection
		builder.OpenElement(17, "div");
		builder.AddAttribute(18, "class", "control-group");
		builder.AddMarkupContent(19, "<span class=\"control-label\">Curves:</span>\n\t\t\t");
		builder.OpenElement(20, "select");
		builder.AddAttribute(21, "class", "control-select");
		builder.AddAttribute(22, "disabled", _isRunning);
		builder.AddAttribute(23, "value", BindConverter.FormatValue(_selectedCurveCount));
		// The int binder parses the option's value attribute, not its text. For example, choosing
		// "5,000" parses "5000" into 5000; the commas are only for display.
		builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _selectedCurveCount = value, _selectedCurveCount));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(25, "option");
		builder.AddAttribute(26, "value", "100");
		builder.AddContent(27, "100");
		builder.CloseElement();
		builder.AddMarkupContent(28, "\n\t\t\t\t");
		builder.OpenElement(29, "option");
		builder.AddAttribute(30, "value", "500");
		builder.AddContent(31, "500");
		builder.CloseElement();
		builder.AddMarkupContent(32, "\n\t\t\t\t");
		builder.OpenElement(33, "option");
		builder.AddAttribute(34, "value", "1000");
		builder.AddContent(35, "1,000");
		builder.CloseElement();
		builder.AddMarkupContent(36, "\n\t\t\t\t");
		builder.OpenElement(37, "option");
		builder.AddAttribute(38, "value", "5000");
		builder.AddContent(39, "5,000");
		builder.CloseElement();
		builder.AddMarkupContent(40, "\n\t\t\t\t");
		builder.OpenElement(41, "option");
		builder.AddAttribute(42, "value", "10000");
		builder.AddContent(43, "10,000");
		builder.CloseElement();
		builder.AddMarkupContent(44, "\n\t\t\t\t");
		builder.OpenElement(45, "option");
		builder.AddAttribute(46, "value", "50000");
		builder.AddContent(47, "50,000");
		builder.CloseElement();
		builder.AddMarkupContent(48, "\n\t\t\t\t");
		builder.OpenElement(49, "option");
		builder.AddAttribute(50, "value", "100000");
		builder.AddContent(51, "100,000");
		builder.CloseElement();
		builder.AddMarkupContent(52, "\n\t\t\t\t");
		builder.OpenElement(53, "option");
		builder.AddAttribute(54, "value", "500000");
		builder.AddContent(55, "500,000");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Start / Stop button
		if (_isRunning)
		{
			builder.OpenElement(56, "button");
			builder.AddAttribute(57, "class", "control-button stop");
			builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopBenchmark));
			builder.AddContent(59, "Stop");
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(60, "button");
			builder.AddAttribute(61, "class", "control-button");
			builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBenchmark));
			builder.AddContent(63, "Start");
			builder.CloseElement();
		}

		builder.OpenElement(64, "button");
		builder.AddAttribute(65, "class", "control-button exit");
		builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitBenchmarkAsync));
		builder.AddContent(67, "Exit");
		builder.CloseElement();

		builder.AddMarkupContent(68, "\n\n\t\t");
		// These ids must match the "fps-display" and "renderer-info" arguments given to
		// initialize, because the JS module writes its output into them by id.
		builder.AddMarkupContent(69, "<div id=\"fps-display\" class=\"fps-display\">\n\t\t\tFPS: 0\n\t\t</div>\n\n\t\t<div id=\"renderer-info\" class=\"info-display\"></div>");
		builder.CloseElement();

		builder.AddMarkupContent(70, "\n\n\t");
		// The canvas id is the first argument to initialize. The CSS positions the canvas
		// absolutely so it fills the flexible container below the controls.
		builder.AddMarkupContent(71, "<div class=\"canvas-container\"><canvas id=\"benchmark-canvas\" class=\"benchmark-canvas\"></canvas></div>");
		builder.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// The import happens once, after the first render, because JS interop calls are made after
		// rendering, not while the component is initializing.
		if (firstRender)
		{
			// Import the JS benchmark module
			_benchmarkModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", 
				"./_content/VulcanShared/js/dist/graphicsBenchmark.js");
		}
	}

	/// <summary>
	/// Sets the flag and re-renders before the initialize call, so the selects lock and Stop
	/// appears while initialization is pending. If initialize returns false (the renderer is
	/// unsupported), the flag is cleared again and start is never called.
	/// </summary>
	private async Task StartBenchmark()
	{
		if (_benchmarkModule == null)
			return;

		_isRunning = true;
		StateHasChanged();

		// Initialize with selected settings (returns false if renderer not supported)
		var initialized = await _benchmarkModule.InvokeAsync<bool>("graphicsBenchmark.initialize", 
			"benchmark-canvas", 
			_selectedRenderer, 
			_selectedCurveCount,
			"fps-display",
			"renderer-info");

		if (initialized)
		{
			// Start the render loop
			await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.start");
		}
		else
		{
			// Renderer not supported, stop
			_isRunning = false;
			StateHasChanged();
		}
	}

	/// <summary>
	/// The flag is cleared only after the JS stop call has completed.
	/// </summary>
	private async Task StopBenchmark()
	{
		if (_benchmarkModule == null)
			return;

		await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.stop");
		_isRunning = false;
		StateHasChanged();
	}

	/// <summary>
	/// The stop is awaited before navigating, so the render loop has ended before the tab manager
	/// moves away. If the accessor returns no tab manager, the method only stops the benchmark.
	/// </summary>
	private async Task ExitBenchmarkAsync()
	{
		// Stop the benchmark first
		if (_isRunning)
			await StopBenchmark();

		// Navigate back to the home page (main window)
		// In Electron mode, each page has its own circuit, so we can't call DOM directly
		var tabManager = WindowTabManagerAccessor.WindowTabManager;
		if (tabManager != null)
			await tabManager.NavigateAndUpdateTabsAsync("/", true, true, false);
	}

	/// <summary>
	/// Calls destroy before DisposeAsync because the module reference can no longer be used once it
	/// is disposed. Destroy runs whether or not a benchmark is running; nothing happens if the
	/// import never completed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_benchmarkModule != null)
		{
			await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.destroy");
			await _benchmarkModule.DisposeAsync();
		}
	}
}
