/*
 * Holds a counter and a Timer reference for a timer callback.
 */
namespace PersistenceFramework
{
    internal class TimerState
    {
        public int counter = 0;
        public Timer tmr;
    }
    
    
}
