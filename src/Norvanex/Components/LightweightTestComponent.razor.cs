/*
 * Draws a small test panel by building the render tree directly in code rather than from Razor
 * markup. The panel holds a fixed heading, the ComponentName and WindowId parameters, an optional
 * Message line and a closing note, all inside one outer div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Norvanex.Components
{
    public class LightweightTestComponent : ComponentBase
    {
        [Parameter]
        public int WindowId { get; set; }

        [Parameter]
        public string? Message { get; set; }

        [Parameter]
        public string ComponentName { get; set; } = nameof(LightweightTestComponent);

        /// <summary>
        /// Sequence numbers 0 to 16 are fixed literals so Blazor's diffing can match frames between
        /// renders; they must not be computed or reordered.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "padding: 20px; text-align: center; font-family: sans-serif;");
            builder.AddMarkupContent(2, "<h2 style=\"margin: 0 0 16px 0; color: #4a9eff;\">Lightweight Window Test</h2>\n    ");

            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "style", "color: #888;");
            builder.AddContent(5, "Component: ");
            // ComponentName falls back to the class name when the parent passes none.
            builder.AddContent(6, ComponentName);
            builder.CloseElement();

            builder.AddMarkupContent(7, "\n    ");

            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "style", "color: #888;");
            builder.AddContent(10, "Window ID: ");
            builder.AddContent(11, WindowId);
            builder.CloseElement();

            // A null or empty Message emits no paragraph, skipping sequence numbers 12 to 15.
            if (!string.IsNullOrEmpty(Message))
            {
                builder.OpenElement(12, "p");
                builder.AddAttribute(13, "style", "color: #aaa;");
                builder.AddContent(14, "Message: ");
                builder.AddContent(15, Message);
                builder.CloseElement();
            }

            builder.AddMarkupContent(16, "<p style=\"margin-top: 20px; color: #666; font-size: 12px;\">\n        This window skips all tab/pool infrastructure.\n    </p>");
            // Closes the outer div opened at sequence 0.
            builder.CloseElement();
        }
    }
}
