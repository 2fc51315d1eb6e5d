#import "SharingPlugin.h"

@implementation SharingPlugin
@end
