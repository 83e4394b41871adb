#!/usr/bin/perl
# Stand-in for the elongation (dlen) sensor. Its ASCII line: "A=<n>  B=<n>\r\n" (two channels in
# micrometres, two spaces between). The collector reads it through the unified unit (unified.pl);
# on its own: perl dlen.pl [A B] (default 1000 2000).
use strict;
use warnings;
use FindBin;
my $dir = $FindBin::Bin;
require "$dir/common.pl";

sub dlen_frame {
    my ($a, $b) = @_;
    return sprintf("A=%d  B=%d\r\n", $a, $b);
}

run_device(\&dlen_frame, @ARGV ? @ARGV : (1000, 2000)) unless caller;
1;
