namespace ZALVIRIO.Core
{
}
