/*
 * Returns an identifier kept in SecureStorage, generating and storing a new GUID when none is
 * stored yet.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Helpers {
    public static class DeviceId {
        private static string DeviceIdKey = "my_device_id";

        public static async Task<string> GetAsync() {
            var id = await SecureStorage.GetAsync(DeviceIdKey);
            // Null means nothing is stored under the key yet.
            if (id == null) {
                id = Guid.NewGuid().ToString();

                await SecureStorage.SetAsync(DeviceIdKey, id);
            }
            return id;
        }
    }
}
