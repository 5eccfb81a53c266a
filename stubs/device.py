#!/usr/bin/env python3
"""Stand-in for the device on the serial line, with no hardware: it makes a pseudo-terminal, links
its slave as COM<port> in the working directory and answers there as one device would.

    device.py rtu|ascii|bcc|crc BAUD None|Even|Odd PORT

It answers only while the line settings that the program last set on the port, recorded by
serialline.so in $SERIAL_LINE_DIR, are its own: BAUD, the parity, and 8 data bits (7 for ascii).
rtu and ascii are a Modbus device that echoes a valid request, as function 08 does. bcc and crc are
a DF1 full-duplex device using that error check: it answers a frame DLE STX data DLE ETX check with
DLE ACK when the check is valid, DLE NAK otherwise. Anything else gets no answer."""
import os
import pty
import sys
import termios
import tty

DLE, STX, ETX, ACK, NAK = 0x10, 0x02, 0x03, 0x06, 0x15
CMSPAR = 0o10000000000  # Linux's mark or space parity bit, which the termios module lacks
PARITIES = {0: 'None', termios.PARENB: 'Even', termios.PARENB | termios.PARODD: 'Odd'}
DATA_BITS = {termios.CS7: 7, termios.CS8: 8}


def crc16(data, crc):
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def df1_answer(request, protocol):
    if request[:2] != bytes([DLE, STX]):
        return None
    data, i = [], 2
    while i + 1 < len(request):
        if request[i] == DLE and request[i + 1] == ETX:
            check = request[i + 2:]
            if protocol == 'bcc':
                valid = check == bytes([-sum(data) & 0xFF])
            else:
                valid = check == crc16(data + [ETX], 0)
            return bytes([DLE, ACK if valid else NAK])
        if request[i] == DLE:
            i += 1
        data.append(request[i])
        i += 1
    return None


def modbus_answer(request, protocol):
    if protocol == 'rtu':
        valid = len(request) >= 4 and crc16(request[:-2], 0xFFFF) == request[-2:]
    else:
        try:
            body = bytes.fromhex(request[1:-2].decode())
        except ValueError:
            return None
        valid = request[:1] == b':' and request[-2:] == b'\r\n' and len(body) > 1 and sum(body) & 0xFF == 0
    return request if valid else None


def line_settings(path):
    try:
        with open(path) as f:
            cflag, speed = map(int, f.read().split())
    except (OSError, ValueError):
        return None
    return speed, PARITIES.get(cflag & (termios.PARENB | termios.PARODD | CMSPAR)), DATA_BITS.get(cflag & termios.CSIZE)


def main():
    protocol, baud, parity, port = sys.argv[1:5]
    own = getattr(termios, 'B' + baud), parity, 7 if protocol == 'ascii' else 8
    answer = modbus_answer if protocol in ('rtu', 'ascii') else df1_answer
    master, slave = pty.openpty()
    tty.setraw(slave)
    name = os.ttyname(slave)
    line = os.path.join(os.environ['SERIAL_LINE_DIR'], 'line' + name[len('/dev/pts/'):])
    link = 'COM' + port
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(name, link)
    print('ready', flush=True)
    while True:
        request = os.read(master, 4096)
        reply = answer(request, protocol) if line_settings(line) == own else None
        if reply:
            os.write(master, reply)


if __name__ == '__main__':
    main()
