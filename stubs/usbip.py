#!/usr/bin/env python3
"""Stand-in for usbip.exe of the usbip-win2 driver, which these machines lack.

  usbip.py attach -r HOST -b BUSID   usbip import of BUSID over HOST:3240 (the program's tunnel);
                                     on success the connection stays open, as the driver keeps it
  usbip.py detach --all              closes those connections
Set it in appsettings.json as "UsbipPath" (on Windows: "UsbipPath": "py" and
"AttachArgs": "stubs/usbip.py attach -r 127.0.0.1 -b {busid}", likewise DetachArgs).
"""
import os, signal, socket, struct, subprocess, sys, tempfile

PIDS = os.path.join(tempfile.gettempdir(), "usbip-stub.pids")
PORT = 3240


def hold(host, busid):
    """Import BUSID, report the result on stdout, then keep the device connection like the driver."""
    try:
        s = socket.create_connection((host, PORT), timeout=10)
        s.sendall(struct.pack(">HHI32s", 0x0111, 0x8003, 0, busid.encode("ascii")))
        head = s.recv(8, socket.MSG_WAITALL)
        if len(head) < 8:
            raise OSError("connection closed by the server")
        status = struct.unpack(">HHI", head)[2]
        if status:
            print("usbip: error: import of %s failed: %s (status %d)"
                  % (busid, "device busy" if status == 2 else "device not available", status), flush=True)
            return 1
        s.recv(312, socket.MSG_WAITALL)
    except OSError as e:
        print("usbip: error: cannot connect to %s:%d: %s" % (host, PORT, e), flush=True)
        return 1
    print("successfully attached %s" % busid, flush=True)
    sys.stdout.close()
    s.settimeout(None)
    while s.recv(4096):                    # until the hub or detach ends it
        pass
    return 0


def main(argv):
    if argv[:1] == ["_hold"]:
        return hold(argv[1], argv[2])
    if argv[:1] == ["attach"] and "-r" in argv and "-b" in argv:
        host, busid = argv[argv.index("-r") + 1], argv[argv.index("-b") + 1]
        child = subprocess.Popen([sys.executable, os.path.abspath(__file__), "_hold", host, busid],
                                 stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.DEVNULL,
                                 start_new_session=True)
        line = child.stdout.readline().decode().strip()
        print(line or "usbip: error: no answer from the import")
        if not line.startswith("successfully"):
            return 1
        with open(PIDS, "a") as f:
            f.write("%d\n" % child.pid)
        return 0
    if argv[:2] == ["detach", "--all"]:
        pids = open(PIDS).read().split() if os.path.exists(PIDS) else []
        for pid in pids:
            try:
                os.kill(int(pid), signal.SIGTERM)
            except OSError:
                pass
        if os.path.exists(PIDS):
            os.remove(PIDS)
        print("detached %d port(s)" % len(pids))
        return 0
    print("usage: usbip attach -r HOST -b BUSID | usbip detach --all")
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
