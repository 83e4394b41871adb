#!/usr/bin/perl
# Stand-in for the unified unit on a serial port: one stream with several devices, each device's
# bytes after its channel marker: "*A" the inclinometer (ASCII frames, or Murata frames with
# --murata), "*C" the Rinstrum force indicator, "*D" the elongation sensor.
# Usage: perl unified.pl [--murata] [X Y KG A B] | ../serial-device.sh /dev/ttyUSB94
# Defaults: 0.5 -0.25 100.0 1000 2000.
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";
require "$dir/inclino-ascii.pl";
require "$dir/murata.pl";
require "$dir/rinstrum.pl";
require "$dir/dlen.pl";

my $murata = @ARGV && $ARGV[0] eq '--murata' ? shift @ARGV : 0;

run_device(sub {
    my ($x, $y, $kg, $a, $b) = @_;
    return "*A" . ($murata ? murata_frame($x, $y) : inclino_ascii_frame($x, $y))
        . "*C" . rinstrum_frame($kg)
        . "*D" . dlen_frame($a, $b);
}, @ARGV ? @ARGV : (0.5, -0.25, 100.0, 1000, 2000));
