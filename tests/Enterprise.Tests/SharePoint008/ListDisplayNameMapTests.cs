using System;
using System.IO;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.Core;
using ZenteVex.View;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The column that names an item of each list type, from ListMap.xml in the configuration
    /// directory, through the implementation that StructureMap.config names.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ListDisplayNameMapTests : IDisposable
    {
        readonly ZenteVexConfiguration configuration;

        public ListDisplayNameMapTests()
        {
            // ListMap.xml is read from this configuration directory.
            configuration = new ZenteVexConfiguration("<add key='ZenteVexConfigDirectory' value='{folder}' />");
            // Only list type 101 is mapped.
            File.WriteAllText(Path.Combine(configuration.Folder, "ListMap.xml"),
                "<ListMap><Data><ListMapPair><ListType>101</ListType><ColumnName>FileLeafRef</ColumnName></ListMapPair></Data></ListMap>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void MappedListTypesGiveTheirColumnAndOthersTheTitle()
        {
            // The map is resolved through the factory, so the test covers the class that
            // StructureMap.config names.
            IListDisplayNameMap map = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));

            Assert.Equal("FileLeafRef", map.GetDisplayName(101));
            // An unmapped type such as 100 falls back to Title.
            Assert.Equal("Title", map.GetDisplayName(100));
        }
    }
}
