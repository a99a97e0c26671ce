using System;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Models;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// The camera's zoom limits, how far the view reaches for a camera distance, and how far
    /// around the player the data is fetched.
    /// </summary>
    public static class ViewLimits
    {
        /// <summary>
        /// Between MinCameraDistance and MaxCameraDistance the view grows linearly.
        /// </summary>
        public const float MinCameraDistance = 4f;
        public const float MaxCameraDistance = 40f;
        /// <summary>Hard zoom-out limit: the farthest the camera may pull back.</summary>
        public const float FarCameraDistance = 250f;

        /// <summary>The widest view, reached as the camera pulls back past <see cref="MaxCameraDistance"/>.</summary>
        public const int FarthestViewMeters = 2000;

        /// <summary>The view with the camera at <see cref="MinCameraDistance"/>.</summary>
        public const int NearViewMeters = 150;
        /// <summary>The view with the camera at <see cref="MaxCameraDistance"/>.</summary>
        public const int FarViewMeters = 500;
        /// <summary>The smallest the area fetched around the player gets.</summary>
        public const int MinFetchMeters = 500;

        /// <summary>The fetch never runs past this.</summary>
        public const int MaxFetchMeters = 5000;

        public static int ViewMeters(float cameraDistance)
        {
            if (cameraDistance > MaxCameraDistance)
            {
                // Past 40 the view grows 6 m per unit: distance 100 gives 500 + 60*6 = 860; from
                // about 290 on it stays at 2000, but FarCameraDistance of 250 gives 1760.
                return (int)Math.Min(FarthestViewMeters, FarViewMeters + (cameraDistance - MaxCameraDistance) * 6.0f);
            }

            // Distance 22 gives t = 0.5 and a view of 150 + 0.5*350 = 325 m.
            float t = (cameraDistance - MinCameraDistance) / (MaxCameraDistance - MinCameraDistance);
            // Closer than the minimum gives the near view and does not shrink further.
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return (int)Math.Round(NearViewMeters + t * (FarViewMeters - NearViewMeters));
        }

        /// <summary>The activity radius for a view: as far as the view itself.</summary>
        public static int ActivityMeters(int viewMeters)
        {
            return viewMeters;
        }

        public static int FetchMeters(int viewMeters)
        {
            // A view of 325 gives 650; a view of 100 gives 200, raised to 500; 2000 gives 4000,
            // below the 5000 cap.
            int fetch = viewMeters * 2;
            if (fetch < MinFetchMeters) return MinFetchMeters;

            return Math.Min(MaxFetchMeters, fetch);
        }

        /// <summary>
        /// Half the side of the box held around the player for a view: twice the view, and
        /// never less than <see cref="MinFetchMeters"/>.
        /// </summary>
        public static int BoxHalfSide(int viewMeters)
        {
            // Unlike FetchMeters this has no upper cap, so at the widest views the box can be
            // larger than the fetch.
            return Math.Max(MinFetchMeters, viewMeters * 2);
        }

        /// <summary>
        /// Whether to fetch again: the player has moved more than half the fetched radius, or
        /// the view now needs a fetch more than a quarter larger than the last one.
        /// </summary>
        public static bool NeedsRefetch(double movedMeters, int fetchedMeters, int viewMeters)
        {
            // Fetched 1000: moving 501 m refetches, and so does a view whose fetch passes 1250.
            return movedMeters > fetchedMeters * 0.5 || FetchMeters(viewMeters) > fetchedMeters * 1.25;
        }
    }
}
