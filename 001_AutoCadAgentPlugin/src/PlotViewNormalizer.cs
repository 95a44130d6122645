/*
 * Adjusts the model view so that a sheet frame plots upright. The current view can be captured and
 * restored, reset to a plain top view in world coordinates, or twisted to match a frame's
 * direction. The twist comes from the edge between a print item's first two frame points. Angles
 * are kept in the range 0 to 2π and compared within AngleTolerance radians. Every editor call is
 * guarded, so a failure leaves the view as it was and shows up only as a null or false result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;

namespace AutoCadAgentPlugin
{
    internal static class PlotViewNormalizer
    {
        /// <summary>
        /// This is the largest difference, in radians, that AnglesEqual and IsNear still accept as
        /// equal.
        /// </summary>
        private const double AngleTolerance = 0.0017453292519943296;

        public static ViewTableRecord Capture(Editor ed)
        {
            try
            {
                // Returns null when no editor is given or reading the view fails.
                return ed?.GetCurrentView();
            }
            catch
            {
                return null;
            }
        }

        public static void Restore(Editor ed, ViewTableRecord view)
        {
            if (ed == null || view == null)
            {
                return;
            }

            try
            {
                ed.SetCurrentView(view);
            }
            catch
            {
            }
        }

        public static void PrepareDocumentPlotView(Editor ed)
        {
            if (ed == null)
            {
                return;
            }

            try
            {
                // The UCS is set to the world system in its own guarded step, so a failure there
                // does not stop the view reset below.
                ed.CurrentUserCoordinateSystem = Matrix3d.Identity;
            }
            catch
            {
            }

            try
            {
                ViewTableRecord view = ed.GetCurrentView();
                if (view == null)
                {
                    return;
                }

                view.ViewDirection = Vector3d.ZAxis;
                view.ViewTwist = 0;
                ed.SetCurrentView(view);
            }
            catch
            {
            }
        }

        public static bool ApplyFramePlotView(PrintItem item, Editor ed)
        {
            if (ed == null)
            {
                return false;
            }

            if (!IsModelItem(item))
            {
                return false;
            }

            try
            {
                double targetAngle = GetFrameAngle(item);
                ViewTableRecord view = ed.GetCurrentView();
                if (view == null)
                {
                    return false;
                }

                // Nothing is changed when the view already looks straight down and its twist
                // matches, and false is returned. So true means the view was actually changed.
                if (AnglesEqual(NormalizeAngle(view.ViewTwist), targetAngle) && IsTopView(view))
                {
                    return false;
                }

                view.ViewDirection = Vector3d.ZAxis;
                view.ViewTwist = targetAngle;
                ed.SetCurrentView(view);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsModelItem(PrintItem item)
        {
            // Matches either field against the Chinese or the English model space name, ignoring
            // case.
            return item != null &&
                   (string.Equals(item.SpaceType, "模型", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.SpaceType, "Model", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.SpaceName, "模型", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.SpaceName, "Model", StringComparison.OrdinalIgnoreCase));
        }

        private static double GetFrameAngle(PrintItem item)
        {
            if (item == null)
            {
                return 0;
            }

            double dx = item.FrameP1X - item.FrameP0X;
            double dy = item.FrameP1Y - item.FrameP0Y;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            {
                return 0;
            }

            // The edge angle is negated to get the twist. For example, P0 (0,0) and P1 (0,10) give
            // atan2 = π/2, negated to −π/2, normalized to 3π/2.
            double angle = NormalizeAngle(-Math.Atan2(dy, dx));
            // IsNear does not wrap around, so both ends of the range are checked to catch an angle
            // just below 2π.
            if (IsNear(angle, 0) || Math.Abs(angle - Math.PI * 2) <= AngleTolerance)
            {
                return 0;
            }

            // A frame edge pointing the opposite way also gives no twist.
            if (IsNear(angle, Math.PI))
            {
                return 0;
            }

            return angle;
        }

        private static bool IsTopView(ViewTableRecord view)
        {
            try
            {
                Vector3d direction = view.ViewDirection;
                // A zero-length direction may fail to normalize. That, like any other failure,
                // counts as not a top view.
                direction = direction.GetNormal();
                return direction.IsEqualTo(Vector3d.ZAxis);
            }
            catch
            {
                return false;
            }
        }

        private static bool AnglesEqual(double a, double b)
        {
            double diff = Math.Abs(NormalizeAngle(a) - NormalizeAngle(b));
            // Takes the shorter way around the circle, so 0.0005 and 2π − 0.0005 differ by 0.001
            // and count as equal.
            diff = Math.Min(diff, Math.PI * 2 - diff);
            return diff <= AngleTolerance;
        }

        private static bool IsNear(double angle, double target)
        {
            return Math.Abs(NormalizeAngle(angle) - NormalizeAngle(target)) <= AngleTolerance;
        }

        private static double NormalizeAngle(double angle)
        {
            const double twoPi = Math.PI * 2;
            // Shifts the angle by whole turns into [0, 2π). For example, −π/2 becomes 3π/2 and 2π
            // becomes 0.
            while (angle < 0)
            {
                angle += twoPi;
            }
            while (angle >= twoPi)
            {
                angle -= twoPi;
            }
            return angle;
        }
    }
}
