namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.AuthenticationExtend
{

}
