#!/usr/bin/env python3
"""Stand-in for a Windows computer's state, for machines without one (see the README).

Lays out, from a plain JSON description, what PcscCheck reads of a Windows PC:
  - its registry, in the files Mono keeps it in (MONO_REGISTRY_PATH/LocalMachine/...):
      "services": {name: {"Start": 2|3|4, "Status": "Running"|"Stopped", "DisplayName": ..., "ImagePath": file}}
                  under SYSTEM\\CurrentControlSet\\Services (Status is the service-manager stand-in's own)
      "usb": [{"VendorId", "ProductId", "Serial", "Service", "FriendlyName", "Class"}]
                  under SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_xxxx&PID_yyyy\\<serial>
  - its Windows folder (windir), with the INF files of third-party drivers:
      "drivers": {"oem12.inf": {"Provider", "Service", "DriverVer": "date,version", "CatalogFile"}}
  - the readers and cards winscard.dll sees (the winscard stand-in's environment):
      "readers": {name: ATR in hex, or "" for no card}, "refuse": [scopes], "fail": [calls]
A relative ImagePath is taken from the description's folder.

Usage: layout.py DESCRIPTION FOLDER
The computer is laid out anew in FOLDER (registry/ and windows/); the environment that points the
program at it is printed as shell "export" lines, for eval.
"""
import json, os, shlex, shutil, sys
from xml.sax.saxutils import escape, quoteattr

STATUS = {"Stopped": 1, "Running": 4}


def write_key(registry, path, values):
    """One registry key: Mono's folder (lower-case) with its values.xml."""
    folder = os.path.join(registry, "LocalMachine", *path.lower().split("\\"))
    os.makedirs(folder, exist_ok=True)
    lines = ["<values>"]
    for name, value in values.items():
        if value is None:
            continue
        kind = "int" if isinstance(value, int) else "string"
        lines.append("<value name=%s type=\"%s\">%s</value>" % (quoteattr(name), kind, escape(str(value))))
    lines.append("</values>")
    with open(os.path.join(folder, "values.xml"), "w") as f:
        f.write("\n".join(lines) + "\n")


def main(description_file, folder):
    with open(description_file) as f:
        description = json.load(f)
    base = os.path.dirname(os.path.abspath(description_file))
    registry = os.path.join(os.path.abspath(folder), "registry")
    windir = os.path.join(os.path.abspath(folder), "windows")
    for path in (registry, windir):
        shutil.rmtree(path, ignore_errors=True)
    os.makedirs(os.path.join(registry, "LocalMachine"))
    os.makedirs(os.path.join(windir, "INF"))

    for name, service in description.get("services", {}).items():
        image = service.get("ImagePath")
        write_key(registry, "SYSTEM\\CurrentControlSet\\Services\\" + name, {
            "Start": service.get("Start", 3),
            "Status": STATUS[service.get("Status", "Stopped")],
            "DisplayName": service.get("DisplayName", name),
            "ImagePath": '"%s"' % os.path.normpath(os.path.join(base, image)) if image else None,
        })

    for device in description.get("usb", []):
        write_key(registry, "SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_%s&PID_%s\\%s" % (
            device["VendorId"], device["ProductId"], device["Serial"]), {
            "Service": device.get("Service"),
            "FriendlyName": device.get("FriendlyName"),
            "Class": device.get("Class"),
        })

    for inf, driver in description.get("drivers", {}).items():
        with open(os.path.join(windir, "INF", inf), "w") as f:
            f.write("[Version]\nSignature=\"$Windows NT$\"\nProvider=%%Provider%%\nDriverVer=%s\nCatalogFile=%s\n\n"
                    "[Driver.Install.Services]\nAddService=%s,0x00000002,Service_Install ; the driver's service\n\n"
                    "[Strings]\nProvider=\"%s\"\n" % (driver["DriverVer"], driver.get("CatalogFile", ""),
                                                   driver["Service"], driver["Provider"]))

    readers = ";".join(name + ("=" + atr if atr else "") for name, atr in description.get("readers", {}).items())
    environment = {
        "MONO_REGISTRY_PATH": registry,
        "windir": windir,
        "WINSCARD_READERS": readers,
        "WINSCARD_REFUSE": ",".join(description.get("refuse", [])),
        "WINSCARD_FAIL": ",".join(description.get("fail", [])),
    }
    for name, value in environment.items():
        print("export %s=%s" % (name, shlex.quote(value)))


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    main(sys.argv[1], sys.argv[2])
