/* Stand-in for the native Decal.dll export DispatchOnChatCommand: hands the typed command
   (a BSTR) back to the Decal stand-in's managed dispatcher, which registers itself here. */
typedef int (*dispatcher)(void *bstr, int target);
static dispatcher managed;

void DecalStandIn_SetDispatcher(dispatcher d) { managed = d; }

int DispatchOnChatCommand(void **str, int target)
{
    return managed ? managed(*str, target) : 0;
}
