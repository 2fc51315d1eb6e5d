// placeholder framework header
