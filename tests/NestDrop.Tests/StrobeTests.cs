using System.Reflection;
using System.Runtime.CompilerServices;
using Nest;
using Xunit;

namespace Tests
{
    /// <summary>
    /// cStrobe's timing rule (SetNewTime, run by the Bpm setter). The deck constructor touches the
    /// registry and WPF, so the strobe is made with the copy constructor, held (OnHold) so that no
    /// registry write follows, and given its trigger source as the trigger combo would.
    /// </summary>
    public class StrobeTests
    {
        private static int Field(cStrobe strobe, string name)
        {
            return (int)typeof(cStrobe).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(strobe);
        }

        [Theory]
        [InlineData(cStrobe.TriggerSources.Time, 125, 125)]
        [InlineData(cStrobe.TriggerSources.BPM, 59, 59)]
        [InlineData(cStrobe.TriggerSources.Bass_Peak, 133, 234)]
        public void OnAndOffTimesFollowTheTriggerSource(cStrobe.TriggerSources trigger, int on, int off)
        {
            var strobe = new cStrobe((cStrobe)RuntimeHelpers.GetUninitializedObject(typeof(cStrobe)));
            strobe.OnHold = true;
            typeof(cStrobe).GetField("_TriggerSource", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(strobe, trigger);

            strobe.Bpm = 128;

            Assert.Equal(on, Field(strobe, "_StrobeTOn"));
            Assert.Equal(off, Field(strobe, "_StrobeTOff"));
        }
    }
}
