using Dart.Snmp;
using De.Lantavo.BroadcastSearch;

public partial class Mib
{
  /// <summary>
  /// Adds the nodes whose values the library reads to the given table, under their NodeName
  /// names.
  /// </summary>
  public static void Import(MibNodes nodes)
  {
    nodes.Add(nameof(NodeName.snmpEngineID), LantavoKipOidHelper.SnmpEngineId);
    nodes.Add(nameof(NodeName.ppmPrinterIEEE1284DeviceId), LantavoKipOidHelper.PpmPrinterIeee1284DeviceId);
    nodes.Add(nameof(NodeName.ppmPrinterName), LantavoKipOidHelper.PpmPrinterName);
    nodes.Add(nameof(NodeName.prtMarkerProcessColorants), LantavoKipOidHelper.PrtMarkerProcessColorants);
    nodes.Add(nameof(NodeName.kipSessionSalt), LantavoKipOidHelper.KipSessionSalt);
  }
}
