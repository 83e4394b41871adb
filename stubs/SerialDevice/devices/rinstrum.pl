#!/usr/bin/perl
# Stand-in for a Rinstrum force indicator on a serial port. Its ASCII auto-output frame: STX, the
# sign ('-' or a space), the value right-aligned, the unit letter, ETX.
# Usage: perl rinstrum.pl [KG] | ../serial-device.sh /dev/ttyUSB90     (KG defaults to 100.0)
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";

sub rinstrum_frame {
    my ($kg) = @_;
    return sprintf("\x02%s%7.1fG\x03", ($kg < 0 ? "-" : " "), abs($kg));
}

run_device(\&rinstrum_frame, @ARGV ? @ARGV : (100.0)) unless caller;
1;
