using Aspose.Slides;
using System;

namespace Document_Viewer.ViewModels.Converters
{
    /// <summary>
    /// The demo and trial watermark for presentations.
    /// </summary>
    public static class PresentationConverter
    {
        /// <summary>
        /// Puts the text across the middle third of every slide. Null or blank input does nothing, and
        /// errors are logged rather than thrown.
        /// </summary>
        public static void AddPresentationWatermark(Presentation presentation, string text, LogGenerator logger)
        {
            try
            {
                if (presentation == null || string.IsNullOrWhiteSpace(text))
                    return;

                var size = presentation.SlideSize.Size;
                foreach (ISlide slide in presentation.Slides)
                {
                    IAutoShape shape = slide.Shapes.AddAutoShape(ShapeType.Rectangle, 0, size.Height / 3, size.Width, size.Height / 3);
                    shape.AddTextFrame(text);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"AddPresentationWatermark failed: {ex}");
            }
        }
    }
}
