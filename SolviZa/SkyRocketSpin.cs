/*
 * Animates a rocket decoration each frame once Init has supplied the arrow, the jets and the
 * arrow's resting height.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SolviZa
{
    public class SkyRocketSpin : MonoBehaviour
    {
        private Transform arrow;
        private List<Transform> jets;
        private float baseY;

        /// <summary>
        /// Until this runs, arrow and jets are null and Update animates nothing.
        /// </summary>
        public void Init(Transform a, List<Transform> j, float y)
        {
            arrow = a;
            jets  = j;
            baseY = y;
        }

        private void Update()
        {
            float t = Time.time;
            if (arrow != null)
            {
                // The arrow's y swings between baseY−0.4 and baseY+0.4, about every 1.57 seconds
                // (2π/4); x and z are kept.
                arrow.localPosition = new Vector3(
                    arrow.localPosition.x,
                    baseY + Mathf.Sin(t * 4f) * 0.4f,
                    arrow.localPosition.z);
                // The arrow turns 90 degrees per second, a full turn every 4 seconds.
                arrow.localRotation = Quaternion.Euler(0f, t * 90f, 0f);
            }
            if (jets != null)
            {
                foreach (var j in jets)
                {
                    if (j == null) continue;
                    // Noise of roughly 0 to 1 gives a length of 1.3 to 1.8; each jet's instance ID
                    // shifts its noise so the jets differ.
                    j.localScale = new Vector3(0.9f,
                        1.3f + 0.5f * Mathf.PerlinNoise(t * 10f, j.GetInstanceID()), 0.9f);
                }
            }
        }
    }
}
