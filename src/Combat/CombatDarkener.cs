/*
 * Fades scenery sprites and a chosen set of unit sprites toward a fixed grey and back to white
 * over a quarter second, each fade running as a coroutine on the MonoBehaviour given to the
 * constructor. Scenery sprites accumulate and stay registered, while the unit list is replaced
 * whole on each SetFadingUnits call. Darken and Brighten each take a snapshot of both lists when
 * called, so units swapped out between the two calls keep the grey they were given.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GalraVik.CloudMeadow.Combat
{
    /// <summary>
    /// Fades the scenery and the units that take no part in an action to dark, and back.
    /// </summary>
    public class CombatDarkener
    {
        private static readonly Color Dark = new Color(0.4f, 0.4f, 0.4f);

        private readonly MonoBehaviour owner;
        private readonly List<SpriteRenderer> sprites = new List<SpriteRenderer>();
        private List<SpriteRenderer> units = new List<SpriteRenderer>();

        public CombatDarkener(MonoBehaviour owner)
        {
            this.owner = owner;
        }

        public float FadeDuration => 0.25f;

        public void AddFadingSprites(SpriteRenderer sprite)
        {
            sprites.Add(sprite);
        }

        public void SetFadingUnits(IEnumerable<CombatUnit> fadingUnits)
        {
            // CombatUnit requires a SpriteRenderer, so each unit yields one renderer here.
            units = fadingUnits.Select(unit => unit.GetComponent<SpriteRenderer>()).ToList();
        }

        public void Darken()
        {
            owner.StartCoroutine(Fade(sprites.Concat(units).ToList(), Dark));
        }

        public void Brighten()
        {
            owner.StartCoroutine(Fade(sprites.Concat(units).ToList(), Color.white));
        }

        private IEnumerator Fade(List<SpriteRenderer> renderers, Color to)
        {
            // Start colours are captured per renderer, so each fades from its own tint; from white
            // toward Dark at time 0.125 the fraction is 0.5, giving 0.7 grey.
            var from = renderers.Select(renderer => renderer.color).ToList();

            // Time advances by frame time, so the number of frames depends on frame rate and the
            // loop exits once 0.25 seconds have passed.
            for (var time = 0.0f; time < FadeDuration; time += Time.deltaTime)
            {
                for (var i = 0; i < renderers.Count; i++)
                {
                    renderers[i].color = Color.Lerp(from[i], to, time / FadeDuration);
                }

                yield return null;
            }

            // The loop exits before the fraction reaches 1, so this pass sets the exact target
            // colour.
            foreach (var renderer in renderers)
            {
                renderer.color = to;
            }
        }
    }
}
