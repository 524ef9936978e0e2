/*
 * Bundles a translate, a scale and a rotate transform into one object, each reference set once by
 * the constructor.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BellaDex
{
    public class ProductImageMotionState
    {
        /// <summary>
        /// Readonly fixes only the references, so each transform's own values can still change.
        /// </summary>
        public readonly TranslateTransform Translate;
        public readonly ScaleTransform Scale;
        public readonly RotateTransform Rotate;

        public ProductImageMotionState(TranslateTransform translate, ScaleTransform scale, RotateTransform rotate)
        {
            Translate = translate;
            Scale = scale;
            Rotate = rotate;
        }
    }
}
