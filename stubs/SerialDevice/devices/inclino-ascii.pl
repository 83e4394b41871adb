#!/usr/bin/perl
# Stand-in for the ASCII inclinometer. Its frame: "X=+01.234\r\nY=-00.567\r\n" (degrees: sign, two
# integer digits, three decimals). The collector reads it through the unified unit or Central
# Unit 2 (unified.pl, centralunit2.pl); on its own: perl inclino-ascii.pl [X Y] (default 0.5 -0.25).
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";

sub inclino_ascii_frame {
    my ($x, $y) = @_;
    return sprintf("X=%s\r\nY=%s\r\n", inclino_ascii_angle($x), inclino_ascii_angle($y));
}

sub inclino_ascii_angle {
    my ($deg) = @_;
    return sprintf("%s%06.3f", ($deg < 0 ? "-" : "+"), abs($deg));
}

run_device(\&inclino_ascii_frame, @ARGV ? @ARGV : (0.5, -0.25)) unless caller;
1;
