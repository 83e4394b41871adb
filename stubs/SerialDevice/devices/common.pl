# Shared by the device stand-ins in this folder: the output loop, the values and the CRC-16.
# Each device script writes its frames ten times a second to stdout, which serial-device.sh
# (one folder up) passes to the program on the pseudo-terminal port, e.g.
#   perl rinstrum.pl 100 | ../serial-device.sh /dev/ttyUSB90
# The values come from the command line; with VALUES_FILE set they are read from that file before
# each frame instead (so a running device can be changed), and "silent" in the file stops the
# output until the file changes.
use strict;
use warnings;

sub run_device {
    my ($frame, @default) = @_;
    binmode STDOUT;
    $| = 1;
    while (1) {
        my @v = current_values(@default);
        print $frame->(@v) if @v;
        select(undef, undef, undef, 0.1);
    }
}

sub current_values {
    my @default = @_;
    my $file = $ENV{VALUES_FILE};
    return @default unless $file && open(my $fh, '<', $file);
    my $text = do { local $/; <$fh> };
    close $fh;
    return () if $text =~ /silent/;
    my @v = split ' ', $text;
    return @v ? @v : @default;
}

# CRC-16 with polynomial 0x1021, initial value 0, no reflection, no final XOR.
sub crc16 {
    my $crc = 0;
    for my $byte (unpack("C*", $_[0])) {
        $crc ^= $byte << 8;
        for (1 .. 8) {
            $crc = ($crc & 0x8000) ? (($crc << 1) ^ 0x1021) : ($crc << 1);
            $crc &= 0xFFFF;
        }
    }
    return $crc;
}

1;
