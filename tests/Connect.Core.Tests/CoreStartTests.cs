/*
 * Two startup paths are tested against the shared Config XML. StartBase is given a licence whose
 * signature does not verify, and the test checks that it throws LicenseException before any
 * service exists. TestCore sets the protected config and module flag itself and calls LoadServices
 * directly, so the test can check how settings and data models are parsed.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Connect.Core;
using Connect.Core.DataModel;
using Connect.Licensing;
using Xunit;

namespace Connect.Core.Tests
{
    /// <summary>Starts the core behind the licence check, as only a test may.</summary>
    public class TestCore : ConnectCoreBase
    {
        /// <summary>
        /// LoadServices reads settings and data models from _config, so both fields are assigned
        /// before it is called.
        /// </summary>
        public TestCore(string coreConfig)
        {
            _config = XDocument.Parse(coreConfig).Root;
            _loadModules = true;
            LoadServices(null);
        }
    }

    public class CoreStartTests
    {
        /// <summary>
        /// The two variables fill bytes 0–1 (Lot, UInt16) and 2–4 (Code, 3-byte string), so the
        /// model needs 2 + 3 = 5 bytes, as asserted at 79.
        /// </summary>
        public const string Config = @"<Connect>
  <Settings>
    <Dictionary>
      <Item Key=""PollInterval""><Setting Value=""250"" /></Item>
      <Item Key=""Site""><Setting Value=""Dock 4"" /></Item>
    </Dictionary>
  </Settings>
  <DataModelService>
    <DataModels>
      <DataModel>
        <Name>Pallet</Name>
        <ByteOrder>BigEndian</ByteOrder>
        <Variables>
          <DataModelVariable>
            <Name>Lot</Name><CanWrite>true</CanWrite><DataModelVariableType>UserMemory</DataModelVariableType>
            <Length>2</Length><NativeDataType>UInt16</NativeDataType><Offset>0</Offset>
          </DataModelVariable>
          <DataModelVariable>
            <Name>Code</Name><CanWrite>true</CanWrite><DataModelVariableType>UserMemory</DataModelVariableType>
            <Length>3</Length><NativeDataType>String</NativeDataType><Offset>2</Offset>
          </DataModelVariable>
        </Variables>
      </DataModel>
    </DataModels>
  </DataModelService>
</Connect>";

        [Fact]
        public void StartBase_refuses_a_forged_licence_before_loading_anything()
        {
            var core = new ConnectCoreBase();
            // The Signature element does not verify, and the assertion at 60 expects the error
            // text to say so.
            var licence = "<License><Type>Business</Type><Signature>MEUCIQDf3v4t0Jq8x0c2Yx8Lr5f6aBcdEfGhIjKlMnOpQrStUvWxYz==</Signature></License>";

            var ex = Assert.Throws<LicenseException>(() => core.StartBase(Config, licence, null));

            Assert.Contains("signature", ex.Message, StringComparison.OrdinalIgnoreCase);
            // Both services are still null, which shows the licence is checked before anything is
            // loaded.
            Assert.Null(core.DeviceService);
            Assert.Null(core.DataModelService);
        }

        [Fact]
        public void LoadServices_reads_settings_and_data_models_from_the_core_config()
        {
            var core = new TestCore(Config);

            // The setting is stored as the text "250" and converted to the requested type on read.
            Assert.Equal(250, core.GetSetting<int>("PollInterval"));
            Assert.Equal("Dock 4", core.GetSetting<string>("Site"));
            // Assert.Throws matches the exact type, so an unknown key must raise a plain Exception
            // and not a subclass.
            Assert.Throws<Exception>(() => core.GetSetting<int>("Missing"));

            var model = Assert.Single(core.DataModelService.DataModels);
            Assert.Equal("Pallet", model.Name);
            Assert.Equal(new[] { "Lot", "Code" }, model.Variables.Select(v => v.Name));
            // The NativeDataType UInt16 becomes the CLR type ushort.
            Assert.Equal(typeof(ushort), model.Variables[0].VariableType);
            Assert.Equal(3, model.Variables[1].LengthBytes);
            Assert.Equal(5, model.VariablesSize);
            // The config lists no devices, so the device collection exists but is empty.
            Assert.Empty(core.DeviceService.Devices);
        }
    }
}
