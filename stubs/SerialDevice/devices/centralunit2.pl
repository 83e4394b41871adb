#!/usr/bin/perl
# Stand-in for Central Unit 2 on a serial port. Its frames: header byte A0, the frame type, a device
# id, the total length, the payload, and the CRC-16 of all bytes before it, little-endian. Types:
# 03 meta; 02 a device's UART bytes (payload: a zero byte, the UART number, the bytes); 00 LDC
# elongation data (payload: 8 zero bytes, then the reading as little-endian int16 in 0.1 um; device
# id 0 and 1 are the two channels). Each round: a meta frame, the ASCII inclinometer on UART 0, the
# Rinstrum force indicator on UART 2, and an LDC frame per channel.
# Usage: perl centralunit2.pl [X Y KG A B] | ../serial-device.sh /dev/ttyUSB95
# Defaults: 0.5 -0.25 100.0 1000 2000 (A and B in um).
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";
require "$dir/inclino-ascii.pl";
require "$dir/rinstrum.pl";

sub cu2_frame {
    my ($type, $id, $payload) = @_;
    my $bytes = pack("C4", 0xA0, $type, $id, length($payload) + 6) . $payload;
    return $bytes . pack("v", crc16($bytes));
}

run_device(sub {
    my ($x, $y, $kg, $a, $b) = @_;
    return cu2_frame(0x03, 0, "\x02\x00")
        . cu2_frame(0x02, 0, "\x00\x00" . inclino_ascii_frame($x, $y))
        . cu2_frame(0x02, 0, "\x00\x02" . rinstrum_frame($kg))
        . cu2_frame(0x00, 0, ("\x00" x 8) . pack("s<", int($a * 10)))
        . cu2_frame(0x00, 1, ("\x00" x 8) . pack("s<", int($b * 10)));
}, @ARGV ? @ARGV : (0.5, -0.25, 100.0, 1000, 2000));
