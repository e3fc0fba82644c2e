#!/bin/sh
# Stand-in for the helper installer that the macOS build carries beside the program, for tests and
# tries; it is not the maker's installer and installs nothing.
#
# DiskDigger.HelperInstaller runs "<program dir>/<InstallerExecutableName> MODE PLIST" and reads the
# answer from stdout (exit 0), exit 3 as "unavailable", any other exit as an error. The program's
# answers are hidden strings, so this prints the placeholder text of the Framework.Messages getter
# that HelperInstaller compares with for the status asked for: the getter's own name. If those
# getters ever return other text, this table must follow them.
#
# The status comes from the environment variable HELPER_INSTALLER_STATUS, or else from a third
# argument: Enabled, RequiresApproval, NotRegistered, NotFound, Error or InstallerUnavailable.
# Copy this file beside the program under the installer's name and make it executable.

status=${HELPER_INSTALLER_STATUS:-$3}
case "$status" in
    Enabled) echo CX ;;
    RequiresApproval) echo Cx ;;
    NotRegistered) echo CY ;;
    NotFound) echo Cy ;;
    InstallerUnavailable) echo "stand-in installer: unavailable" >&2; exit 3 ;;
    Error) echo "stand-in installer: error" >&2; exit 1 ;;
    *) echo "stand-in installer: no status given (HELPER_INSTALLER_STATUS)" >&2; exit 2 ;;
esac
