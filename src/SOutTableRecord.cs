/*
 * Pairs a text with a map from int keys to int arrays.
 */
using System.Collections.Generic;

namespace Scriptorium
{
    struct SOutTableRecord
    {
        public string text;
        public Dictionary<int, int[]> tagMap;
    }
}
