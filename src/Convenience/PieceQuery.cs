using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Convenience
{
internal static class PieceQuery
{
    // Broader than Piece.GetAllPiecesInRadius, which only counts the "piece" layer: compendium,
    // props and many solid pieces sit elsewhere. Extra layers may match a few non-pieces;
    // colliders without a Piece parent are skipped.
    private static int Mask {
        get {
            if (_mask == -1)
                _mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid",
                    "Default_small", "vehicle");
            return _mask;
        }
    }

    private static Collider[] _hits = new Collider[128];

    private static readonly HashSet<Piece> _seen = new HashSet<Piece>();

    private static int _mask = -1;

    public static void Near(Vector3 c, float radius, List<Piece> result)
    {
        result!.Clear();
        _seen.Clear();
        // The sphere is padded by 1.5 so colliders of pieces whose root sits just inside the
        // radius are still hit. The exact distance check on the piece's own position comes below.
        var n = Physics.OverlapSphereNonAlloc(c, radius + 1.5f, _hits, Mask,
            QueryTriggerInteraction.Collide);
        // A full buffer may mean colliders were cut off, so the buffer doubles and the query
        // reruns. It stops growing at 4096 entries, and past that the hits stay capped.
        while (n == _hits.Length && _hits.Length < 4096) {
            _hits = new Collider[_hits.Length * 2];
            n = Physics.OverlapSphereNonAlloc(c, radius + 1.5f, _hits, Mask,
                QueryTriggerInteraction.Collide);
        }
        var r2 = radius * radius;
        for (var i = 0; i < n; i++) {
            var col = _hits[i];
            if (col == null) continue;
            var p = col.GetComponentInParent<Piece>();
            // A piece with several colliders is listed only once.
            if (p == null || !_seen.Add(p)) continue;
            if ((p.transform.position - c).sqrMagnitude <= r2) result.Add(p);
        }
        _seen.Clear();
    }
}
}
