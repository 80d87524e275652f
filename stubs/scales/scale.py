#!/usr/bin/env python3
"""Stand-in for the weighing scales the scale drivers read (jobs J14-J17):
  zm510     Avery Weigh-Tronix ZM510  - serial; "P" starts a printout every second
  ralverex  RalveRex DFWATEX2GDIO     - serial; answers each "REXT" poll
  precisa   Precisa balance           - serial; "P4 <s>" starts a printout every s seconds, "N" stops
  ics429    Mettler Toledo ICS429     - TCP terminal on 127.0.0.1:PORT, a printout every second
A serial scale sits on a pty made by socat and linked as DEV (e.g. /dev/ttyS41).
Usage: scale.py zm510|ralverex|precisa DEV NET TARE [UNIT]
       scale.py ics429 PORT NET TARE [UNIT]        (PORT 0: any free port, printed)
A line "NET TARE" on standard input changes the weights. Every command received is printed.
"""
import socket, subprocess, sys, threading, time

kind, where = sys.argv[1], sys.argv[2]
weights = {"net": float(sys.argv[3]), "tare": float(sys.argv[4])}
unit = sys.argv[5] if len(sys.argv) > 5 else "kg"
every = [0.0]  # seconds between printouts, 0 = none


def printout():
    n, t, now = weights["net"], weights["tare"], time.localtime()
    g, d = n + t, lambda f: time.strftime(f, now)
    if kind == "zm510":
        return "\x023 %.2f!%s %s\r\n!0 %.2f T\r\n!0 %.2f!N\r\n\x03" % (g, unit, d("%d-%m-%y %H:%M"), t, n)
    if kind == "ralverex":
        return "ST,%.2f,%.2f,%.2f,%s\r\n" % (n, t, g, unit)
    if kind == "precisa":
        return ("Date %s Time %s Serialno : 1234567 N : %s %.2f \x1btab.%s G : + %.2f \x1btab.%s "
                "T : + %.2f \x1btab.%s.\x1bret." % (d("%d.%m.%Y"), d("%H:%M:%S"), "-+"[n >= 0], abs(n), unit, g, unit, t, unit))
    return ("Date %s\r\nTime %s\r\nGross %9.2f %s\r\nNet %9.2f %s\r\nTare %9.2f %s\r\nSNo. Terminal 4711\r\n"
            % (d("%d/%m/%Y"), d("%H:%M:%S"), g, unit, n, unit, t, unit))


def received(line):
    cmd = line.decode("ascii", "replace").strip()
    print("received:", cmd, flush=True)
    return cmd


def serial():
    socat = subprocess.Popen(["socat", "pty,link=%s,raw,echo=0,ignoreeof" % where, "STDIO"],
                             stdin=subprocess.PIPE, stdout=subprocess.PIPE)

    def send(text):
        socat.stdin.write(text.encode("ascii"))
        socat.stdin.flush()
    clients.append(send)
    for line in socat.stdout:
        cmd = received(line)
        if kind == "ralverex" and cmd == "REXT":
            send(printout())
        elif kind == "zm510" and cmd == "P":
            every[0] = 1.0
        elif kind == "precisa" and cmd.startswith("P4"):
            every[0] = float(cmd.split()[1])
        elif kind == "precisa" and cmd == "N":
            every[0] = 0.0


def terminal():
    server = socket.create_server(("127.0.0.1", int(where)))
    print("listening on 127.0.0.1:%d" % server.getsockname()[1], flush=True)
    every[0] = 1.0
    while True:
        client = server.accept()[0]
        clients.append(lambda text, c=client: c.sendall(text.encode("ascii")))
        threading.Thread(target=lambda c=client: [received(l) for l in c.makefile("rb")], daemon=True).start()


def stream():
    while True:
        time.sleep(every[0] or 0.2)
        for send in list(clients) if every[0] else []:
            try:
                send(printout())
            except OSError:
                clients.remove(send)


clients = []
if kind == "ics429":
    threading.Thread(target=terminal, daemon=True).start()
else:
    threading.Thread(target=serial, daemon=True).start()
threading.Thread(target=stream, daemon=True).start()
for line in sys.stdin:
    if len(line.split()) >= 2:
        weights["net"], weights["tare"] = map(float, line.split()[:2])
threading.Event().wait()
