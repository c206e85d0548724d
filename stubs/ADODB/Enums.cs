// Stand-in for the ADODB enumerations that the forms code names, with ADO's values.
namespace ADODB
{
    public enum DataTypeEnum
    {
        adEmpty = 0,
        adBSTR = 8,
        adChar = 129,
        adWChar = 130,
        adChapter = 136,
        adVarChar = 200,
        adLongVarChar = 201,
        adVarWChar = 202,
        adLongVarWChar = 203
    }

    public enum CursorTypeEnum { adOpenStatic = 3 }

    public enum LockTypeEnum { adLockBatchOptimistic = 4 }

    public enum CommandTypeEnum { adCmdUnspecified = -1, adCmdText = 1 }

    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    public enum SchemaEnum { adSchemaColumns = 4 }

    public enum ParameterDirectionEnum { adParamInput = 1 }
}
