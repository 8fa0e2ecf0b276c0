/*
 * Draws editor gizmos for the wind pivots in helper while the object is selected, mapping each
 * stored point and vector through the object's transform. Level 1 pivots are blue, with guide
 * lines to their R1 points; level 0 pivots are green, with guide lines to the object origin; the
 * base is a red sphere at the origin. Each group has its own toggle, and nothing is drawn without
 * a helper.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Wind
{
    public class WindMeshDebug : MonoBehaviour
    {
        public WindBakingPostProcessor.WindPivotHelper helper;
        public bool m_ShowBasePivot = true;
        public bool m_ShowLevel0Pivot = true;
        public bool m_ShowLevel0Guide = true;
        public bool m_ShowLevel1Pivot = true;
        public bool m_ShowLevel1Guide = true;

        private void OnDrawGizmosSelected()
        {
            if (helper == null)
            {
                return;
            }

            var matrix = transform.localToWorldMatrix;
            // Sphere sizes follow the largest axis of the world scale; for example, scale (1, 2,
            // 0.5) gives pivot spheres of radius 0.02.
            var scale = Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z));

            if (m_ShowLevel1Pivot || m_ShowLevel1Guide)
            {
                var colorGuide = new Color(0F, 1F, 1F, 0.1F);
                // Level 1
                for (var i = 0; i < helper.m_PivotsP1.Count; i++)
                {
                    var radiusCenter = matrix.MultiplyPoint(helper.m_PivotsR1[i]);
                    var root = matrix.MultiplyPoint(helper.m_PivotsP1[i]);
                    // The tangent line is the N1 vector scaled by its H1 value, transformed as a
                    // direction so the object's translation doesn't move it.
                    var tangent = matrix.MultiplyVector(helper.m_PivotsN1[i] * helper.m_PivotsH1[i]);

                    if (m_ShowLevel1Guide)
                    {
                        Gizmos.color = colorGuide;
                        Gizmos.DrawLine(root, radiusCenter);
                    }

                    if (m_ShowLevel1Pivot)
                    {
                        Gizmos.color = Color.blue;
                        Gizmos.DrawLine(root, root + tangent);
                        Gizmos.DrawSphere(root, 0.01F * scale);
                    }
                }
            }

            if (m_ShowLevel0Pivot || m_ShowLevel0Guide)
            {
                // Level 0
                var colorGuide = new Color(1F, 1F, 0F, 0.1F);
                // Level 0 follows the same pattern, with the P0 count bounding N0 and H0.
                for (var i = 0; i < helper.m_PivotsP0.Count; i++)
                {
                    var root = matrix.MultiplyPoint(helper.m_PivotsP0[i]);
                    var tangent = matrix.MultiplyVector(helper.m_PivotsN0[i] * helper.m_PivotsH0[i]);

                    if (m_ShowLevel0Guide)
                    {
                        Gizmos.color = colorGuide;
                        Gizmos.DrawLine(root, transform.position);
                    }

                    if (m_ShowLevel0Pivot)
                    {
                        Gizmos.color = Color.green;
                        Gizmos.DrawLine(root, root + tangent);
                        Gizmos.DrawSphere(root, 0.01F * scale);
                    }
                }
            }

            if (m_ShowBasePivot)
            {
                // Base
                Gizmos.color = Color.red;
                Gizmos.DrawSphere(transform.position, 0.1F * scale);
            }
        }
    }
}
