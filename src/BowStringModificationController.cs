/*
 * Sets the widths of the bow string line renderers. It then keeps searching the armature for the
 * string's two end bones until both are found, and hands them to the LineBetweenTransforms on the
 * same object.
 */
using MwSkinAdditions;
using UnityEngine;

namespace MioHuntress
{
    public class BowStringModificationController : MonoBehaviour
    {
        private Transform start;
        private Transform end;
        private LineBetweenTransforms line;

        private void Start()
        {
            if (transform.parent && transform.parent.TryGetComponent(out LineRenderer outer))
            {
                outer.startWidth = 0.1f;
                outer.endWidth = 0.1f;
            }

            if (TryGetComponent(out LineRenderer inner))
            {
                inner.startWidth = 0.3f;
                inner.endWidth = 0.3f;
            }

            line = GetComponent<LineBetweenTransforms>();
        }

        private void Update()
        {
            // Unity's null check also treats destroyed objects as missing. So the lookup reruns
            // every frame until both ends exist again.
            if (!start || !end) UpdateLine();
        }

        private void UpdateLine()
        {
            // Paths are resolved from the grandparent transform. The nodes are only set once
            // start, end and line all exist.
            if (!start) start = transform.parent.parent.Find("HuntressArmature/ROOT/base/BowRoot/BowStringIKTarget/HelperBowString/BowInsert/Head");
            if (!end) end = transform.parent.parent.Find("HuntressArmature/ROOT/base/BowRoot/BowBase");
            if (start && end && line) line.transformNodes = new Transform[] { start, end };
        }
    }
}
