#!/usr/bin/env python3
"""Stand-in for a 3G modem: answers AT commands on a pseudo-terminal linked at PORT.

Usage: python3 stubs/modem.py PORT CODE=REPLY|CODE:TEXT ...
e.g.   python3 stubs/modem.py /dev/ttyUSB0 '*100#=Balance 125.50' '*102#=Остаток 1024 МБ'

Each command line is echoed, then OK; AT+CUSD=1,<code>,<dcs> then gets the REPLY given for that
code in UCS2 hex, or the TEXT as it is (as some modems answer), or +CUSD: 4 for a code not given.
Linking under /dev needs root. The program run against it needs LD_PRELOAD of
stubs/modemlines.so, built here with gcc when missing.
"""
import os, pty, re, signal, subprocess, sys, tty

HERE = os.path.dirname(os.path.abspath(__file__))
CUSD = re.compile(r'AT\+CUSD=1,([^,]*),(\d+)$', re.IGNORECASE)


def ucs2(text):
    return text.encode('utf-16-be').hex().upper()


def reply(arg):
    code, sep, text = re.match(r'([^=:]*)([=:])(.*)', arg, re.S).groups()
    return code, '"%s",72' % ucs2(text) if sep == '=' else '"%s",15' % text


def answer(line, replies):
    out = [line, 'OK']
    match = CUSD.match(line)
    if match:
        code = match.group(1)
        out.append('+CUSD: 0,%s' % replies[code] if code in replies else '+CUSD: 4')
    return ''.join(l + '\r\n' for l in out).encode()


def main():
    port, replies = sys.argv[1], dict(map(reply, sys.argv[2:]))
    library = os.path.join(HERE, 'modemlines.so')
    if not os.path.exists(library):
        subprocess.run(['gcc', '-shared', '-fPIC', '-o', library, os.path.join(HERE, 'modemlines.c'), '-ldl'], check=True)
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    signal.signal(signal.SIGINT, lambda *_: sys.exit(0))
    try:
        pending = b''
        while True:
            pending += os.read(master, 1024)
            *lines, pending = re.split(rb'[\r\n]', pending)
            for line in lines:
                if line.strip():
                    os.write(master, answer(line.decode(errors='replace').strip(), replies))
    finally:
        os.remove(port)


if __name__ == '__main__':
    main()
