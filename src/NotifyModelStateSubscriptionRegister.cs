/*
 * Counts outstanding subscriptions per model type name so that NotifyModelStateChange skips
 * sending when nobody listens. Current is one lazily created shared instance, and its dictionary
 * has no locking.
 */
using System.Collections.Generic;

namespace PersistenceFramework
{
    public class NotifyModelStateSubscriptionRegister
    {
        Dictionary<string, int> RegisterDictionary { get; set; } = new Dictionary<string, int>();

        private static NotifyModelStateSubscriptionRegister _current;

        public static NotifyModelStateSubscriptionRegister Current 
            => _current ?? (_current = new NotifyModelStateSubscriptionRegister());

        public void Register( string model )
        {
            if (!RegisterDictionary.ContainsKey(model))
            {
                RegisterDictionary[model] = 0;
            }
            // Two Register calls followed by one Unregister leave a count of 1, which is still
            // registered.
            RegisterDictionary[model]++;
        }

        public void Unregister(string model)
        {
            if (!RegisterDictionary.ContainsKey(model))
            {
                // Unknown names are ignored, so no entry is created with a negative count.
                return;
            }
            RegisterDictionary[model]--;
        }

        public bool IsRegistered( string model)
        {
            if (RegisterDictionary.ContainsKey(model) && RegisterDictionary[model] > 0)
            {
                return true;
            }

            return false;
        }
    }
}
