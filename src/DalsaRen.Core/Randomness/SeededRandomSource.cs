/*
 * Rolls replayable dice from a seeded 32-bit xorshift state that is never zero, and exports and
 * reloads that state as a prefixed decimal string so a roll sequence can resume exactly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DalsaRen.Core.Randomness {
    public sealed class SeededRandomSource : IRandomSource {
        private uint _state;
        public SeededRandomSource(uint seed){if(seed==0)throw new ArgumentOutOfRangeException(nameof(seed));_state=seed;}
        [SuppressMessage("Security","CA5394:Do not use insecure randomness",Justification="Replayable game dice are seeded deliberately; cryptographic generation is out of scope.")]
        public int Roll(int sides){
            if(sides<2||sides>100)throw new ArgumentOutOfRangeException(nameof(sides));
            ulong limit=uint.MaxValue-uint.MaxValue%(uint)sides;
            ulong selected;
            // Subtracting one maps states 1..uint.MaxValue onto 0..4294967294; for six sides the
            // limit is 4294967292, so the three highest values are redrawn and every face stays
            // equally likely.
            do {unchecked{_state^=_state<<13;_state^=_state>>17;_state^=_state<<5;}selected=(ulong)_state-1UL;} while(selected>=limit);
            return (int)(selected%(uint)sides)+1;
        }
        public string CaptureState()=>"xorshift32-v1:"+_state.ToString(CultureInfo.InvariantCulture);
        public void RestoreState(string state){
            if(state==null||!state.StartsWith("xorshift32-v1:",StringComparison.Ordinal)||!uint.TryParse(state.Substring("xorshift32-v1:".Length),out uint restored)||restored==0) throw new ArgumentException("Invalid random state.",nameof(state));
            _state=restored;
        }
    }
}
