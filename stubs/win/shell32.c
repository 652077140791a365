/* Stand-in for shell32.dll under Mono: SHChangeNotify tells Explorer that associations changed;
 * there is no Explorer here, so it does nothing. */
void SHChangeNotify(int event, unsigned flags, const void *item1, const void *item2)
{
	(void)event; (void)flags; (void)item1; (void)item2;
}
