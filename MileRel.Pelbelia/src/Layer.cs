/*
 * Serializable wrapper for a layer index with implicit conversions to and from int, so values such
 * as gameObject.layer can be assigned either way.
 */
using System;

namespace MileRel.Pelbelia
{
    [Serializable]
    public struct Layer
    {
        public int LayerIndex;
        public Layer(int layerIndex) => LayerIndex = layerIndex;

        public static implicit operator int(Layer layer) => layer.LayerIndex;
        public static implicit operator Layer(int layer) => new(layer);
    }
}
