/*
 * Holds a data operation's outcome: success flag, model name, diagnostic text and any resulting
 * models.
 */
using System.Collections.Generic;

namespace PersistenceFramework
{
    public class DataResponse
    {
        public DataResponse()
        {
        }

        public bool Result { get; set; }
        public string ModelName { get; set; }
        public string Diagnostics { get; set; }

        public List<IModel> ModelList { get; set; }
    }

}
