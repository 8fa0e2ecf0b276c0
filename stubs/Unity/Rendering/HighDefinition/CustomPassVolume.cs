// Stand-in for the High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition.CustomPassVolume): the component holding custom passes; global, so its passes run for every camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.HighDefinition
{
    public class CustomPassVolume : MonoBehaviour
    {
        private static readonly List<CustomPassVolume> s_Volumes = new List<CustomPassVolume>();

        public float priority;

        /// <summary>
        /// HDRP runs each injection point at its own stage of the frame. Here activeVolumes sorts
        /// by this enum's integer value, so BeforeTransparent (1) comes ahead of
        /// AfterOpaqueDepthAndNormal (5).
        /// </summary>
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;

        private readonly List<CustomPass> m_Passes = new List<CustomPass>();

        public CustomPass AddPassOfType<T>() where T : CustomPass => AddPassOfType(typeof(T));

        public CustomPass AddPassOfType(Type passType)
        {
            if (!typeof(CustomPass).IsAssignableFrom(passType))
            {
                Debug.LogError($"Can't add pass type {passType} to the list because it does not inherit from CustomPass.");
                return null;
            }
            var pass = (CustomPass)Activator.CreateInstance(passType, true);
            m_Passes.Add(pass);
            return pass;
        }

        // The active volumes in the order the pipeline runs them: injection point, then priority.
        internal static CustomPassVolume[] activeVolumes => s_Volumes
            .Where(v => v.isActiveAndEnabled)
            .OrderBy(v => (int)v.injectionPoint)
            .ThenByDescending(v => v.priority)
            .ToArray();

        internal void Execute(ScriptableRenderContext renderContext, CommandBuffer cmd, HDCamera hdCamera)
        {
            foreach (var pass in m_Passes.ToArray())
            {
                if (pass != null && pass.enabled)
                {
                    pass.Run(renderContext, cmd, hdCamera);
                }
            }
        }

        internal override void OnAdded()
        {
            s_Volumes.Add(this);
        }

        internal override void OnDestroyObject()
        {
            s_Volumes.Remove(this);
            foreach (var pass in m_Passes)
            {
                pass?.RunCleanup();
            }
            base.OnDestroyObject();
        }
    }
}
