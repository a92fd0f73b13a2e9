namespace Connect.Core.Tag
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The shared set of named EPC factories, and the way from raw EPC bytes to an Epc.</summary>
    public class EpcFactoryService
    {
        private static readonly EpcFactoryService _instance = new EpcFactoryService();
        private readonly Dictionary<string, IEpcFactory> _factories = new Dictionary<string, IEpcFactory>();
        private readonly UnknownEpcFactory _unknownEpcFactory = new UnknownEpcFactory();

        private EpcFactoryService()
        {
        }

        public static EpcFactoryService GetInstance()
        {
            return _instance;
        }

        /// <summary>Registers the factory under the name; a second one under the same name replaces the first.</summary>
        public void AddEpcService(string name, IEpcFactory factory)
        {
            lock (_factories)
            {
                _factories[name] = factory;
            }
        }

        /// <summary>The EPC of the factory whose header is the first byte, else an UnknownEpc.</summary>
        public Epc CreateEpc(byte[] data)
        {
            IEpcFactory factory;
            lock (_factories)
            {
                factory = _factories.Values.FirstOrDefault(f => data.Length > 0 && f.HeaderByte == data[0]);
            }
            return (factory ?? _unknownEpcFactory).CreateInstance(data);
        }

        public void Dispose()
        {
            lock (_factories)
            {
                _factories.Clear();
            }
        }
    }
}
