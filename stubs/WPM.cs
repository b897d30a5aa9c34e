// Stand-in for the globe plug-in (WPM). The globe is a renderer and is not rebuilt: it keeps the
// markers and lines put on it and the place it looks at. The sphere point is computed for real.
using UnityEngine;

namespace WPM
{
    public class WorldMapGlobe : MonoBehaviour
    {
        public static WorldMapGlobe instance;
        public readonly List<GameObject> markers = new();
        public readonly List<LineMarkerAnimator> lines = new();
        /// <summary>The latitude and longitude that the globe looks at.</summary>
        public Vector2 lookingAt;

        void Awake() => instance = this;

        /// <summary>Places the marker at a point of the globe's sphere (see Conversion).</summary>
        public void AddMarker(GameObject marker, Vector3 sphereLocation, float markerScale, bool isBillboard, float surfaceSeparation, bool baseLineAtBottom, bool preserveOriginalRotation)
        {
            marker.transform.SetParent(transform, false);
            marker.transform.localPosition = sphereLocation;
            marker.transform.localScale = Vector3.one * markerScale;
            markers.Add(marker);
        }

        public LineMarkerAnimator AddLine(Vector2 latLonStart, Vector2 latLonEnd, Color color, float arcElevation, float duration, float lineWidth, float fadeOutAfter)
        {
            var line = new GameObject("Line").AddComponent<LineMarkerAnimator>();
            line.transform.SetParent(transform, false);
            (line.start, line.end, line.color) = (latLonStart, latLonEnd, color);
            lines.Add(line);
            return line;
        }

        public void FlyToLocation(float latitude, float longitude) => lookingAt = new Vector2(latitude, longitude);
    }

    public class LineMarkerAnimator : MonoBehaviour
    {
        public Vector2 start, end;
        public Color color;
    }

    public static class Conversion
    {
        /// <summary>The point at a latitude and longitude in degrees on the globe's sphere of radius 0.5, raised by altitude.</summary>
        public static Vector3 GetSpherePointFromLatLon(float latitude, float longitude, float altitude)
        {
            float lat = latitude * MathF.PI / 180, lon = longitude * MathF.PI / 180;
            return new Vector3(MathF.Cos(lat) * MathF.Sin(lon), MathF.Sin(lat), -MathF.Cos(lat) * MathF.Cos(lon)) * (0.5f + altitude);
        }
    }
}
