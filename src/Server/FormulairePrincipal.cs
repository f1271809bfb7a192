namespace SynSync.Server
{
}
