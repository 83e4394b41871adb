#!/usr/bin/perl
# Stand-in for the Murata inclinometer. Its 18-byte binary frame: header F0 01, bytes 2-6 zero,
# ACCX and ACCY as little-endian int16 at 7 and 9 (32768 * sin(angle)), overflow and error
# counters at 11-13, the status at 14-15, and the CRC-16 of bytes 2-15, little-endian, at 16.
# The collector reads it through the unified unit (unified.pl --murata); on its own:
# perl murata.pl [X Y] (degrees, default 0.5 -0.25).
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";

sub murata_frame {
    my ($x, $y) = @_;
    my $body = pack("C5 s< s< C3 v", 0, 0, 0, 0, 0, murata_acc($x), murata_acc($y), 0, 0, 0, 0);
    return "\xF0\x01" . $body . pack("v", crc16($body));
}

sub murata_acc {
    my ($deg) = @_;
    my $acc = int(sin($deg * atan2(1, 1) / 45) * 32768 + ($deg < 0 ? -0.5 : 0.5));
    return $acc > 32767 ? 32767 : $acc;
}

run_device(\&murata_frame, @ARGV ? @ARGV : (0.5, -0.25)) unless caller;
1;
