#!/usr/bin/env python3
"""Stand-in for the rotator on its serial port: a pseudo-terminal that answers the form's
commands and, after a reboot, the bootloader protocol of stubs/ds30Loader (described at the
top of clsds30Loader.cs). Mono needs ptyfix.so preloaded to open it as a serial port.
Outside the bootloader it reports its status every half second, as long as the last report
was read: Mono's SerialPort.ReadExisting waits for data when there is none, and the form's
Factory Reset calls it before it sends anything.
Usage: device.py [PATH] [--firmware VERSION]"""
import argparse, fcntl, os, pty, re, select, signal, struct, sys, termios, tty

HELLO, WRITE_ROW, END = 0xC1, 0x02, 0x03
ROW_BYTES = 3 + 64 * 3 + 1


def say(*words):
    print(*words, flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('path', nargs='?', default='/dev/ttyUSB0', help='where to link the terminal')
    parser.add_argument('--firmware', default='2.1', help='the installed firmware version')
    args = parser.parse_args()

    master, slave = pty.openpty()   # both ends stay open, so the port survives the form closing it
    tty.setraw(slave)
    if os.path.lexists(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    say('device on', args.path)
    data, bootloader, rows = b'', False, {}
    try:
        while True:
            if not select.select([master], [], [], 0.5)[0]:
                waiting = struct.unpack('i', fcntl.ioctl(slave, termios.FIONREAD, b'\0' * 4))[0]
                if not bootloader and not waiting:
                    os.write(master, b'Status=Ready\n')
                continue
            data += os.read(master, 4096)
            while data and not bootloader:
                command = re.search(rb'<[A-Z]123([A-Z]+)>', data)
                if not command:
                    data = data[data.rfind(b'<'):] if b'<' in data else b''
                    break
                data = data[command.end():]
                say('command', command.group(0).decode())
                if command.group(1) == b'GETCFG':
                    reply = 'Model=Rotator\nFirmware=%s\nMode=Normal\n' % args.firmware
                elif command.group(1) == b'REBOOT':
                    reply, bootloader, rows = 'Rebooting\n', True, {}
                else:
                    reply = 'OK\n'
                os.write(master, reply.encode())
            while data and bootloader:
                if data[0] == HELLO:
                    data, answer = data[1:], b'K'
                elif data[0] == WRITE_ROW:
                    if len(data) < 1 + ROW_BYTES:
                        break
                    packet, data = data[1:1 + ROW_BYTES], data[1 + ROW_BYTES:]
                    address = int.from_bytes(packet[:3], 'big')
                    answer = b'N' if sum(packet) % 256 else b'K'
                    if answer == b'K':
                        rows[address] = packet[3:-1]
                    say('row 0x%06X %s' % (address, 'written' if answer == b'K' else 'refused: checksum error'))
                elif data[0] == END:
                    data, answer, bootloader = data[1:], b'K', False
                    say('write done: %d rows' % len(rows))
                else:
                    data = data[1:]
                    continue
                os.write(master, answer)
    finally:
        os.remove(args.path)


if __name__ == '__main__':
    main()
