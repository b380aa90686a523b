#!/bin/sh
# Stand-in for the old monitor agent's uninstaller, registered in stubs/registry: it removes
# nothing and only says that it ran.
echo "Stand-in uninstaller of the old monitor agent ran."
