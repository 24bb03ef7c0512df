/*
 * Returns a per-install identifier kept in secure storage, creating and saving a new GUID string
 * on the first call when none is stored.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PersistenceFramework
{
    public static class DeviceId {
        static string DeviceIdKey = "my_device_id";
        public static async Task<string> GetAsync() {
            var id = await SecureStorage.GetAsync(DeviceIdKey);
            if (id == null) {
                id = Guid.NewGuid().ToString();
                await SecureStorage.SetAsync(DeviceIdKey, id);
            }
            return id;
        }
    }
}
